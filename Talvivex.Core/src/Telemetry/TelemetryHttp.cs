using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Talvivex.Telemetry;

/// <summary>
/// Runs a telemetry request and answers only whether it landed.
/// </summary>
internal static class TelemetryHttp
{
    /// <summary>
    /// Sends <paramref name="request"/> and returns true only on a 2xx
    /// response.
    /// </summary>
    /// <param name="client">The client used to send the request.</param>
    /// <param name="request">A fully-built request. The caller keeps ownership of it.</param>
    /// <param name="timeout">The request's overall deadline.</param>
    /// <returns>
    /// True on a 2xx status. False on any other status, a transport failure, or
    /// when <paramref name="timeout"/> elapses, so the caller can keep the file and
    /// retry.
    /// </returns>
    internal static async Task<bool> PostAsync(
        HttpClient client,
        HttpRequestMessage request,
        TimeSpan timeout)
    {
        // The deadline covers the send and the response headers only; the body is never read.
        using var cancellation = new CancellationTokenSource(timeout);

        try
        {
            using var response = await client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation.Token)
                .ConfigureAwait(false);

            var statusCode = (int)response.StatusCode;
            // 204 is already inside the 2xx range, so the first test changes nothing.
            return statusCode is 204 || statusCode is >= 200 and < 300;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            // HttpClient surfaces its deadline expiry as TaskCanceledException.
            return false;
        }
        catch (OperationCanceledException)
        {
            // Catches cancellation that does not come as TaskCanceledException.
            return false;
        }
        catch (ObjectDisposedException)
        {
            // Covers a client or request that was disposed while the send was running.
            return false;
        }
    }
}
