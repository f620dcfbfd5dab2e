using System.Text.Json;

namespace Talvivex.Sharing;

/// <summary>
/// The share history: the records the user has made, persisted to disk.
/// </summary>
/// <remarks>
/// Loaded when the store is opened; adding, merging and removing records write it back in
/// the background.
/// </remarks>
public sealed class ShareHistoryStore
{
    /// <summary>The most shares the history keeps.</summary>
    public const int MaxRecords = 50;

    /// <summary>
    /// The lock is static, so it is shared by every store instance. It guards appending to the
    /// write chain, and holding it only while appending keeps the append short.
    /// </summary>
    private static readonly object WriteLock = new();

    private readonly string _filePath;

    private readonly List<ShareRecord> _records = new();

    /// <summary>
    /// Each save is chained onto the previous one, so writes finish in the order they were queued
    /// and an older snapshot never overwrites a newer one.
    /// </summary>
    private Task _writeChain = Task.CompletedTask;

    /// <summary>Open the store, loading any saved history.</summary>
    /// <param name="filePath">Where the history is stored; defaults to the user's profile.</param>
    public ShareHistoryStore(string? filePath = null)
    {
        _filePath = filePath ?? DefaultFilePath();
        // An unreadable file, a corrupt file or a missing file all start the store with empty
        // history.
        _records.AddRange(Read(_filePath));
    }

    /// <summary>The default history file, under the user's local application data.</summary>
    public static string DefaultFilePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Talvivex", "shares.json");

    /// <summary>The history, newest first.</summary>
    public IReadOnlyList<ShareRecord> Records => _records;

    /// <summary>Raised after the history changes.</summary>
    public event EventHandler? Changed;

    /// <summary>Mark a record as uploaded; return whether it was.</summary>
    public bool MarkUploaded(string id)
    {
        var index = _records.FindIndex(record => record.Id == id);
        if (index < 0)
            return false;
        // An expired record stays expired; it is never marked uploaded again.
        if (_records[index].Status == ShareStatus.Expired)
            return false;
        _records[index].Status = ShareStatus.Uploaded;
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>True when a record with the given id exists in the history.</summary>
    public bool Contains(string id) => _records.Exists(record => record.Id == id);

    /// <summary>Merge <paramref name="added"/> into this history, newest first.</summary>
    /// <param name="added">Shares the service reported that the local history lacks.</param>
    public void InsertMerged(IReadOnlyList<ShareRecord> added)
    {
        // Records are not deduplicated here, so the caller must pass only ids that the history
        // does not hold yet.
        _records.InsertRange(0, added);
        // The newest records come first, so Trim drops the oldest ones.
        _records.Sort((left, right) => right.CreatedAt.CompareTo(left.CreatedAt));
        Trim();
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Add a record to the history.</summary>
    public void Add(ShareRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var index = _records.FindIndex(existing => existing.Id == record.Id);
        // An existing id is replaced where it stands, so updating a record does not move it to the
        // top.
        if (index >= 0)
            _records[index] = record;
        else
            _records.Insert(0, record);
        Trim();
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Replace a record, matched by id, with its new values.</summary>
    public void Update(ShareRecord record) => Add(record);

    /// <summary>The record with the given id, or <c>null</c> if it is no longer kept.</summary>
    public ShareRecord? RecordWithId(string id) => _records.Find(record => record.Id == id);

    /// <summary>Remove a record by id; return whether one was found.</summary>
    public bool Remove(string id)
    {
        if (!_records.Exists(record => record.Id == id))
            return false;
        _records.RemoveAll(record => record.Id == id);
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Persist the history. Writes are serialized in the order they were queued.</summary>
    public void Save()
    {
        // The snapshot is copied now, so later changes to the list cannot reach a write that is
        // still queued.
        var snapshot = _records.ToArray();
        var destination = _filePath;
        lock (WriteLock)
        {
            // The continuation runs whether or not the earlier write failed. Write catches its own
            // I/O errors, so the chain keeps going.
            _writeChain = _writeChain.ContinueWith(
                _ => Write(snapshot, destination),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
        }
    }

    /// <summary>Wait for every queued save to reach disk.</summary>
    public Task Flush()
    {
        Task chain;
        lock (WriteLock)
            chain = _writeChain;
        return chain;
    }

    /// <summary>Wait for every queued save to reach disk.</summary>
    public Task FlushAsync() => Flush();

    private void Trim()
    {
        // Only the tail is removed. The list is assumed to be newest first at this point.
        if (_records.Count > MaxRecords)
            _records.RemoveRange(MaxRecords, _records.Count - MaxRecords);
    }

    private static IReadOnlyList<ShareRecord> Read(string path)
    {
        try
        {
            if (!File.Exists(path))
                return Array.Empty<ShareRecord>();
            var data = File.ReadAllBytes(path);
            if (data.Length == 0)
                return Array.Empty<ShareRecord>();
            return JsonSerializer.Deserialize<List<ShareRecord>>(data, ShareJson.Options) ?? new();
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.WriteLine(
                $"Talvivex: failed to read share history: {error.Message}");
            return Array.Empty<ShareRecord>();
        }
    }

    private static void Write(IReadOnlyList<ShareRecord> records, string path)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            var data = JsonSerializer.SerializeToUtf8Bytes(records, ShareJson.Options);
            // The data goes to a temporary file that is then moved over the real one, so a crash
            // mid-write leaves the old history intact rather than a truncated file.
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, data);
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.WriteLine(
                $"Talvivex: failed to persist share history: {error.Message}");
        }
    }
}
