using System.Text.Json;
using Talvivex.Utilities;

namespace Talvivex.Settings;

/// <summary>
/// Settings kept as one JSON object of string values in a file. Keys never written read as their
/// registered default.
/// </summary>
public sealed class JsonFileSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly IReadOnlyDictionary<string, string> _defaults;
    private readonly Dictionary<string, string> _values;
    /// <summary>Guards the values and the file, since settings are read and written from background threads.</summary>
    private readonly object _lock = new();

    public JsonFileSettingsStore(string path, IReadOnlyDictionary<string, string> defaults)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(defaults);
        _path = path;
        _defaults = defaults;
        _values = Read(path);
    }

    public bool TryGetString(string key, out string value)
    {
        lock (_lock)
        {
            if (_values.TryGetValue(key, out var stored) || _defaults.TryGetValue(key, out stored))
            {
                value = stored;
                return true;
            }
        }
        value = string.Empty;
        return false;
    }

    public void SetString(string key, string? value)
    {
        lock (_lock)
        {
            if (value is null)
            {
                // Removing a key that was never written leaves the file as it is.
                if (!_values.Remove(key)) return;
            }
            else
            {
                _values[key] = value;
            }
            Write();
        }
    }

    /// <summary>True only for a written key; a registered default alone does not count.</summary>
    public bool ContainsKey(string key)
    {
        lock (_lock)
        {
            return _values.ContainsKey(key);
        }
    }

    private void Write()
    {
        try
        {
            if (Path.GetDirectoryName(_path) is { Length: > 0 } directory)
                AppPaths.EnsureDirectory(directory);
            // Written to a temp file and moved over the settings, so a crash mid-write leaves the
            // previous file whole.
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_values, WriteOptions));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The value stays in memory for this run; the next successful write stores it.
        }
    }

    /// <summary>A missing, unreadable or malformed file starts with no written keys.</summary>
    private static Dictionary<string, string> Read(string path)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(path)) return values;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (document.RootElement.ValueKind != JsonValueKind.Object) return values;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // A hand-edited number or flag is read as its text, the way AppSettings parses it.
                values[property.Name] = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString()!
                    : property.Value.GetRawText();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            values.Clear();
        }
        return values;
    }
}
