using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Talvivex.Pro;

/// <summary>A Store ticket from the Talvivex API, exchanged with the Store for the purchase id that proves Pro.</summary>
public sealed record MicrosoftStoreTicket(
    [property: JsonPropertyName("ticket")] string Ticket,
    [property: JsonPropertyName("publisherUserId")] string PublisherUserId,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset? ExpiresAt);

/// <summary>Asks the Talvivex API for a Microsoft Store ticket for this installation.</summary>
public sealed class MicrosoftStoreProofClient
{
    /// <summary>The ticket endpoint, relative to the API base URL.</summary>
    public const string TicketPath = "api/v1/pro/microsoft/ticket";

    private readonly HttpClient _httpClient;

    public MicrosoftStoreProofClient(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// Posts the installation id and reads the ticket. A failed request, a non-2xx answer or a
    /// ticket with missing fields throws; the provider turns that into "no proof".
    /// </summary>
    public async ValueTask<MicrosoftStoreTicket> GetTicketAsync(Uri baseUrl, string installationId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        var endpoint = new Uri(baseUrl.ToString().TrimEnd('/') + "/" + TicketPath);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        request.Headers.TryAddWithoutValidation("X-Installation-Id", installationId);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var ticket = await response.Content.ReadFromJsonAsync<MicrosoftStoreTicket>(cancellationToken).ConfigureAwait(false);
        if (ticket is null || string.IsNullOrEmpty(ticket.Ticket) || string.IsNullOrEmpty(ticket.PublisherUserId))
            throw new InvalidDataException("The ticket response lacks its ticket or publisher user id.");
        return ticket;
    }
}
