/*
 * Exercises ShareService end to end against an in-process ApiServer that each test starts and
 * DisposeAsync stops. The tests upload a capture and its PNG, fetch it from the returned link,
 * delete it and check the history record kept in a temporary shares.json. Service builds the
 * service with an overridable base URL, reachability, installation id file, client factory and
 * history. That lets a test point it at a closed port, report being offline, act as a second
 * installation or route requests through a handler that answers the first upload with a 409.
 * Capture makes a 64 by 48 image and its PNG bytes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Talvivex.Imaging;
using Talvivex.Pro;
using Talvivex.Sharing;
using Bitmap = Talvivex.Imaging.Bitmap;

namespace Talvivex.Core.Tests;

public sealed class SharingTests : IAsyncLifetime
{
    /// <summary>
    /// One HttpClient serves every test; only the base URL differs between servers.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly TempDirectory _temp = new();
    private ApiServer _server = null!;

    public async Task InitializeAsync() => _server = await ApiServer.StartAsync();

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _temp.Dispose();
    }

    /// <summary>
    /// Reports a fixed online state, so a test can steer how the service classifies a failed
    /// connection.
    /// </summary>
    private sealed class Reachability(bool online) : IInternetReachabilityProvider
    {
        public bool HasInternetConnection => online;
    }

    /// <summary>Answers the first upload with a transient 409, then passes every request on; notes each upload's Idempotency-Key.</summary>
    private sealed class BusyOnceHandler() : DelegatingHandler(new SocketsHttpHandler())
    {
        public List<string> UploadKeys { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only POSTs to the share upload path are intercepted; deletes and downloads pass
            // straight through.
            if (request.Method == HttpMethod.Post && request.RequestUri!.AbsolutePath == "/api/v1/shares")
            {
                UploadKeys.Add(request.Headers.GetValues("Idempotency-Key").Single());
                // The first upload gets the 409 with an upload_in_progress body and later ones
                // reach the server, so a client that retries once succeeds.
                if (UploadKeys.Count == 1)
                    return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Conflict)
                    {
                        Content = new StringContent("{\"error\":\"upload_in_progress\"}", Encoding.UTF8, "application/json"),
                    });
            }
            return base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// Services built here share one device-key file and, unless overridden, one shares.json, so
    /// two services can act on the same history. The installation file name picks which
    /// installation id a service presents.
    /// </summary>
    private ShareService Service(Uri? baseUrl = null, bool online = true, string installation = "installation-id",
        Func<Uri, ShareClient>? clientFactory = null, ShareHistoryStore? history = null) => new(
        new ShareSettings { ApiBaseUrl = baseUrl ?? _server.BaseUrl, ShareExpirationDays = 3 },
        history ?? new ShareHistoryStore(_temp.File("shares.json")),
        clientFactory ?? (url => new ShareClient(url, Http, TimeSpan.FromMilliseconds(10), new DeviceKeyStore(_temp.File("device-key")))),
        new Reachability(online),
        new InstallationIdProvider(_temp.File(installation)),
        FreeProEntitlementProvider.Instance);

    private static (Bitmap Image, byte[] Png) Capture()
    {
        var pixels = new byte[64 * 48 * 4];
        // In each 4-byte pixel the byte at offset 3 is 255, and the rest take index * 7 wrapped to
        // a byte, so the image is not a single flat colour.
        for (var index = 0; index < pixels.Length; index++) pixels[index] = (byte)(index % 4 == 3 ? 255 : index * 7);
        var image = Bitmap.FromPixels(pixels, 64, 48);
        return (image, ImageEncoding.PngData(image));
    }

    [Fact]
    public async Task ASharedCaptureIsServedAtItsLinkUntilItIsDeleted()
    {
        var service = Service();
        var (image, png) = Capture();
        using var _ = image;

        var result = await service.ShareAsync(image, png);

        Assert.True(result.IsSuccess, result.IsFailure ? result.Error.ToString() : null);
        var record = Assert.Single(service.History.Records);
        Assert.Equal(result.Value.Id, record.Id);
        Assert.True(ShareImages.HasPngSignature(record.ThumbnailData));
        // Expiry comes from ShareExpirationDays = 3; the lower bound of 2.9 days allows for the
        // time between the upload and this check.
        Assert.InRange(record.ExpiresAt - DateTimeOffset.UtcNow, TimeSpan.FromDays(2.9), TimeSpan.FromDays(3));
        using (var served = await Http.GetAsync(record.Url))
        {
            Assert.Equal("image/png", served.Content.Headers.ContentType?.MediaType);
            Assert.Equal(png, await served.Content.ReadAsByteArrayAsync());
        }

        var deleted = await service.DeleteAsync(record);

        Assert.True(deleted.IsSuccess);
        Assert.Empty(service.History.Records);
        // After the delete the link itself returns 404, which shows the server copy went and not
        // just the history entry.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync(record.Url)).StatusCode);
    }

    [Fact]
    public async Task AnUploadOverTheFreeLimitIsTooLarge()
    {
        var service = Service();
        var (image, png) = Capture();
        using var _ = image;
        // Appending 11 MiB of zero bytes pushes the upload past the free limit, and the error
        // carries that limit in megabytes.
        var oversized = png.Concat(new byte[11 * 1024 * 1024]).ToArray();

        var result = await service.ShareAsync(image, oversized);

        Assert.Equal(ShareErrorKind.TooLarge, result.Error.Kind);
        Assert.Equal(ShareUploadLimits.FreeMaximumMB, result.Error.MaximumMegabytes);
        Assert.Empty(service.History.Records);
    }

    [Theory]
    [InlineData(true, ShareErrorKind.ServiceUnavailable)]
    [InlineData(false, ShareErrorKind.NetworkUnavailable)]
    public async Task AServerThatDoesNotAnswerIsUnavailable(bool online, ShareErrorKind expected)
    {
        // Binding to port 0 and stopping at once yields a local port with no listener, so
        // connections to it are refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // With the connection refused either way, reachability alone decides between
        // ServiceUnavailable and NetworkUnavailable.
        var service = Service(new Uri($"http://127.0.0.1:{closedPort}"), online);
        var (image, png) = Capture();
        using var _ = image;

        var result = await service.ShareAsync(image, png);

        Assert.Equal(expected, result.Error.Kind);
    }

    [Fact]
    public async Task AFailedDeleteRestoresTheRecordsStatus()
    {
        var history = new ShareHistoryStore(_temp.File("shares.json"));
        var (image, png) = Capture();
        using var _ = image;
        var record = (await Service(history: history).ShareAsync(image, png)).Value;

        // Another installation does not own the share, so the service refuses the delete.
        var result = await Service(installation: "other-installation", history: history).DeleteAsync(record);

        Assert.True(result.IsFailure);
        // The record goes back to Uploaded after the refused delete, and the server still holds
        // the share.
        Assert.Equal(ShareStatus.Uploaded, history.RecordWithId(record.Id)?.Status);
        Assert.True(_server.Store.Shares.ContainsKey(record.Id));
    }

    [Fact]
    public async Task AMarkedUploadIsSavedAndAnnounced()
    {
        var history = new ShareHistoryStore(_temp.File("shares.json"));
        history.Add(new ShareRecord("share-1", "https://example.invalid/s/1", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(3), ShareStatus.Failed));
        await history.Flush();
        var changes = 0;
        // The handler is attached after the first Flush, so only the change from MarkUploaded is
        // counted.
        history.Changed += (_, _) => changes++;

        Assert.True(history.MarkUploaded("share-1"));
        await history.Flush();

        Assert.Equal(1, changes);
        // A new store over the same file reads the new status, which shows that Flush wrote it.
        Assert.Equal(ShareStatus.Uploaded, new ShareHistoryStore(_temp.File("shares.json")).RecordWithId("share-1")?.Status);
    }

    [Fact]
    public async Task ABusyUploadIsRetriedOnceWithTheSameIdempotencyKey()
    {
        var handler = new BusyOnceHandler();
        var service = Service(clientFactory: url => ShareClient.Create(url, () => handler, TimeSpan.FromMilliseconds(10), new DeviceKeyStore(_temp.File("device-key"))));
        var (image, png) = Capture();
        using var _ = image;

        var result = await service.ShareAsync(image, png);

        Assert.True(result.IsSuccess);
        Assert.Equal(2, handler.UploadKeys.Count);
        // Two upload attempts with a single distinct key show that the retry reused the first
        // attempt's Idempotency-Key.
        Assert.Single(handler.UploadKeys.Distinct());
    }
}
