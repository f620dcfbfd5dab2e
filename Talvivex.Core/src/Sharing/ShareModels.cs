/*
 * Models and JSON helpers for the sharing service: upload and list responses, local history
 * records, a UTC date converter, one shared serializer configuration, an error-code reader and a
 * multipart body writer. Upload responses arrive as ShareResponse with a raw ExpiresAt string,
 * which the service turns into a date with ShareJson.ParseIso8601. The same parser backs
 * ShareDateConverter, so typed dates in ShareRecord and RemoteShare are read and written in one
 * UTC form. MultipartBodyBuilder assembles a form-data request from plain fields and one file, and
 * ErrorCodeFrom pulls a string error code out of a failed response body.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talvivex.Sharing;

public sealed class ShareResponse
{
    /// <summary>
    /// Strings default to empty, so a missing property deserializes to empty text rather than null;
    /// ExpiresAt stays unparsed text until the caller converts it.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string ExpiresAt { get; set; } = string.Empty;

    public ShareResponse() { }
}

public sealed class ShareRecord : IEquatable<ShareRecord>
{
    /// <summary>
    /// Used for deserialization; an omitted status defaults to Uploaded, and the thumbnail and
    /// error message default to null.
    /// </summary>
    [JsonConstructor]
    public ShareRecord(string id, string url, DateTimeOffset createdAt, DateTimeOffset expiresAt, ShareStatus status = ShareStatus.Uploaded, byte[]? thumbnailData = null, string? errorMessage = null)
    {
        Id = id;
        Url = url;
        CreatedAt = createdAt;
        ExpiresAt = expiresAt;
        Status = status;
        ThumbnailData = thumbnailData;
        ErrorMessage = errorMessage;
    }

    public string Id { get; set; }
    public string Url { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public ShareStatus Status { get; set; }
    public byte[]? ThumbnailData { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Evaluated against the current UTC clock on every read, so a record becomes expired without
    /// being modified; the instant equal to ExpiresAt already counts as expired.
    /// </summary>
    public bool IsExpired => DateTimeOffset.UtcNow >= ExpiresAt;

    /// <summary>
    /// Thumbnail bytes are compared by content, so two separately loaded records with identical
    /// thumbnails are equal; DateTimeOffset equality compares instants, not offsets.
    /// </summary>
    public bool Equals(ShareRecord? other) =>
        other is not null
        && (ReferenceEquals(this, other)
            || (Id == other.Id
                && Url == other.Url
                && CreatedAt.Equals(other.CreatedAt)
                && ExpiresAt.Equals(other.ExpiresAt)
                && Status == other.Status
                && ThumbnailDataEqual(ThumbnailData, other.ThumbnailData)
                && ErrorMessage == other.ErrorMessage));

    public override bool Equals(object? obj) => Equals(obj as ShareRecord);

    /// <summary>
    /// ThumbnailData is left out of the hash because content-equal arrays are distinct objects, and
    /// hashing them would give different codes to records that Equals treats as equal.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Id);
        hash.Add(Url);
        hash.Add(CreatedAt);
        hash.Add(ExpiresAt);
        hash.Add(Status);
        hash.Add(ErrorMessage);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Two nulls or the same array match; exactly one null does not; otherwise the lengths and
    /// every byte must agree.
    /// </summary>
    private static bool ThumbnailDataEqual(byte[]? left, byte[]? right)
    {
        if (ReferenceEquals(left, right))
            return true;
        if (left is null || right is null)
            return false;
        return left.AsSpan().SequenceEqual(right);
    }
}

public sealed class RemoteShare : IEquatable<RemoteShare>
{
    [JsonConstructor]
    public RemoteShare(string id, string url, DateTimeOffset createdAt, DateTimeOffset expiresAt, string thumbnailUrl)
    {
        Id = id;
        Url = url;
        CreatedAt = createdAt;
        ExpiresAt = expiresAt;
        ThumbnailUrl = thumbnailUrl;
    }

    public string Id { get; set; }
    public string Url { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public string ThumbnailUrl { get; set; }

    /// <summary>
    /// Same value comparison as ShareRecord, with the thumbnail held as a URL string instead of
    /// bytes.
    /// </summary>
    public bool Equals(RemoteShare? other) =>
        other is not null
        && (ReferenceEquals(this, other)
            || (Id == other.Id
                && Url == other.Url
                && CreatedAt.Equals(other.CreatedAt)
                && ExpiresAt.Equals(other.ExpiresAt)
                && ThumbnailUrl == other.ThumbnailUrl));

    public override bool Equals(object? obj) => Equals(obj as RemoteShare);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Id);
        hash.Add(Url);
        hash.Add(CreatedAt);
        hash.Add(ExpiresAt);
        hash.Add(ThumbnailUrl);
        return hash.ToHashCode();
    }
}

public sealed class ShareListResponse
{
    /// <summary>
    /// Starts as an empty list, so a body without a shares property yields no items instead of
    /// null.
    /// </summary>
    public List<RemoteShare> Shares { get; set; } = new();

    public ShareListResponse() { }
}

/// <summary>
/// Accepts ISO-8601 with or without fractional seconds and with either 'Z' or numeric offsets,
/// and always writes UTC with a trailing 'Z' and only the significant fractional digits.
/// </summary>
internal sealed class ShareDateConverter : JsonConverter<DateTimeOffset>
{
    /// <summary>
    /// The F specifiers print only significant fractional digits and drop the decimal point when
    /// the fraction is zero, so half a second is written as 45.5 and a whole second as plain 45
    /// before the Z.
    /// </summary>
    internal const string FractionalFormat = "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'";
    internal const string PlainFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.GetString();
        // Null text, or text that matches no accepted form, becomes default(DateTimeOffset)
        // instead of throwing, so a bad date loads as the minimum value.
        return ShareJson.ParseIso8601(text) ?? default;
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
    {
        // Converting to UtcDateTime first keeps the literal Z correct for any offset; 14:00 at
        // +02:00 is written as 12:00Z.
        var text = value.UtcDateTime.ToString(FractionalFormat, CultureInfo.InvariantCulture);
        writer.WriteStringValue(text);
    }
}

public static class ShareJson
{
    /// <summary>
    /// Built once and reused for every call, so the same converters and naming policy apply
    /// everywhere.
    /// </summary>
    private static readonly JsonSerializerOptions Shared = Build();

    public static JsonSerializerOptions Options => Shared;

    /// <summary>
    /// Camel-case property and enum names, nulls skipped on write, enums also readable from
    /// integers, and every DateTimeOffset routed through ShareDateConverter.
    /// </summary>
    private static JsonSerializerOptions Build() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true),
            new ShareDateConverter(),
        },
    };

    public static DateTimeOffset? ParseIso8601(string? value)
    {
        // Null, empty and whitespace-only input returns null rather than a default date.
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var trimmed = value.Trim();
        // The two exact UTC formats are tried first; AssumeUniversal together with
        // AdjustToUniversal yields a value with zero offset.
        if (DateTimeOffset.TryParseExact(
                trimmed,
                ShareDateConverter.FractionalFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var d1))
        {
            return d1;
        }
        if (DateTimeOffset.TryParseExact(
                trimmed,
                ShareDateConverter.PlainFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var d2))
        {
            return d2;
        }
        // Fallback for other ISO-8601 shapes such as numeric offsets like +02:00, which keeps the
        // offset written in the text.
        if (DateTimeOffset.TryParse(
                trimmed,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var d3))
        {
            return d3;
        }
        // Last attempt with default styles, for invariant-culture text that the round-trip attempt
        // rejected.
        if (DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d4))
            return d4;
        return null;
    }

    /// <summary>
    /// Returns the string value of a top-level error property, or null for an empty body, a
    /// non-object root, a missing or non-string property, or a body that is not valid JSON.
    /// </summary>
    public static string? ErrorCodeFrom(byte[] data)
    {
        if (data.Length == 0)
            return null;
        try
        {
            using var document = JsonDocument.Parse(data);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            if (!document.RootElement.TryGetProperty("error", out var element))
                return null;
            return element.ValueKind == JsonValueKind.String ? element.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

public sealed class MultipartMediaFile
{
    public MultipartMediaFile(string field, string fileName, string mimeType, byte[] fileData)
    {
        Field = field;
        FileName = fileName;
        MimeType = mimeType;
        FileData = fileData;
    }

    public string Field { get; }
    public string FileName { get; }
    public string MimeType { get; }
    public byte[] FileData { get; }
}

public static class MultipartBodyBuilder
{
    private const string Crlf = "\r\n";

    /// <summary>
    /// Each call yields a new GUID-based boundary, so the body and its Content-Type header must
    /// both use the value from the same call.
    /// </summary>
    public static string MakeBoundary() => $"Boundary-{Guid.NewGuid():D}";

    /// <summary>
    /// Writes, in order, one part per field, the file part headers, the raw file bytes, then a CRLF
    /// and the closing boundary with its trailing double dash.
    /// </summary>
    public static byte[] Build(
        IReadOnlyDictionary<string, string> fields,
        MultipartMediaFile file,
        string boundary)
    {
        using var body = new MemoryStream();
        WritePreamble(body, fields, file, boundary);
        body.Write(file.FileData, 0, file.FileData.Length);
        Write(body, $"{Crlf}--{boundary}--{Crlf}");
        return body.ToArray();
    }

    private static void WritePreamble(
        Stream body,
        IReadOnlyDictionary<string, string> fields,
        MultipartMediaFile file,
        string boundary)
    {
        // Each field part is a boundary line, a disposition header, a blank line, the value and a
        // CRLF that ends the value before the next boundary.
        foreach (var (name, value) in fields)
        {
            Write(body, "--" + boundary + Crlf);
            Write(body, $"Content-Disposition: form-data; name=\"{name}\"{Crlf}{Crlf}");
            Write(body, value);
            Write(body, Crlf);
        }
        Write(body, "--" + boundary + Crlf);
        Write(body, $"Content-Disposition: form-data; name=\"{file.Field}\"; filename=\"{file.FileName}\"{Crlf}");
        // The double CRLF ends the file part headers, so the raw bytes that Build writes next form
        // the part content.
        Write(body, "Content-Type: " + file.MimeType + "\r\n\r\n");
    }

    private static void Write(Stream body, string text)
    {
        // All header and field text is encoded as UTF-8.
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        body.Write(bytes, 0, bytes.Length);
    }
}
