using System.Globalization;
using Talvivex.HotKeys;
using Talvivex.Imaging;
using Talvivex.Utilities;

namespace Talvivex.Settings;

/// <summary>
/// The shared preferences facade. The default shared instance targets the platform-neutral
/// <see cref="AppPaths.SettingsFile"/>.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Keys written to the backing store.</summary>
    public static class Keys
    {
        public const string CaptureKeyCode = "captureKeyCode";
        public const string CaptureModifiers = "captureModifiers";
        public const string CaptureWindowKeyCode = "captureWindowKeyCode";
        public const string CaptureWindowModifiers = "captureWindowModifiers";
        public const string CaptureScreenKeyCode = "captureScreenKeyCode";
        public const string CaptureScreenModifiers = "captureScreenModifiers";
        public const string SaveFormat = "saveFormat";
        public const string SaveDirectoryPath = "saveDirectoryPath";
        public const string IncludeCursor = "includeCursor";
        public const string ApiBaseUrl = "apiBaseURL";
        public const string SendAnalytics = "sendAnalytics";
        public const string ShowTrayIcon = "showMenuBarIcon";
        public const string IncludeWindowShadow = "includeWindowShadow";
        public const string AnnotationTool = "annotationTool";
        public const string AnnotationStrokeWidth = "annotationStrokeWidth";
        public const string AnnotationColorHex = "annotationColorHex";
        public const string ShareExpirationDays = "shareExpirationDays";
        public const string UploadFormat = "uploadFormat";
        public const string AppLanguage = "appLanguage";
        public const string ToolShortcuts = "toolShortcuts";
        public const string EditorShortcuts = "editorShortcuts";
        public const string OnboardingCompleted = "onboardingCompleted";
        public const string OnboardingStep = "onboardingStep";
    }

    /// <summary>Default values for every registered setting.</summary>
    public static IReadOnlyDictionary<string, string> RegisteredDefaults { get; } = BuildRegisteredDefaults();

    /// <summary>Used only when <see cref="ApiBaseUrl"/> holds something that is not a usable http(s) URL.</summary>
    public static Uri FallbackApiBaseUrl { get; } = new(DefaultApiBaseUrl);

    /// <summary>The hosted Talvivex API base URL.</summary>
    public const string DefaultApiBaseUrl = "https://api.talvivex.example";

    /// <summary>The notification posted whenever any preference changes.</summary>
    public const string ChangeNotification = "TalvivexSettingsDidChange";

    /// <summary>The default annotation colour (<c>#FF3B30</c>) as a hex string.</summary>
    public const string DefaultAnnotationColorHex = "#FF3B30";

    /// <summary>
    /// The shared instance is built on first access, and the store receives the registered defaults
    /// for any key never written.
    /// </summary>
    private static readonly Lazy<AppSettings> SharedInstance =
        new(() => new AppSettings(new JsonFileSettingsStore(AppPaths.SettingsFile, RegisteredDefaults)));

    private readonly ISettingsStore _store;

    /// <summary>The shared preferences instance.</summary>
    public static AppSettings Shared => SharedInstance.Value;

    public AppSettings(ISettingsStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    /// <summary>The backing store, so other layers can share the exact same persistence.</summary>
    public ISettingsStore Store => _store;

    /// <summary>Raised after a preference changes. May be posted from a background thread.</summary>
    public event EventHandler? Changed;

    // MARK: - Typed properties

    public KeyboardShortcut CaptureShortcut
    {
        // Missing or unparsable parts read as 0, which gives a key code of 0 with no modifiers.
        get => ReadShortcut(Keys.CaptureKeyCode, Keys.CaptureModifiers);
        // Every setter writes first and raises Changed afterwards, so handlers always read the new
        // value.
        set { WriteShortcut(value, Keys.CaptureKeyCode, Keys.CaptureModifiers); PostChange(); }
    }

    public KeyboardShortcut CaptureWindowShortcut
    {
        get => ReadShortcut(Keys.CaptureWindowKeyCode, Keys.CaptureWindowModifiers);
        set { WriteShortcut(value, Keys.CaptureWindowKeyCode, Keys.CaptureWindowModifiers); PostChange(); }
    }

    public KeyboardShortcut CaptureScreenShortcut
    {
        get => ReadShortcut(Keys.CaptureScreenKeyCode, Keys.CaptureScreenModifiers);
        set { WriteShortcut(value, Keys.CaptureScreenKeyCode, Keys.CaptureScreenModifiers); PostChange(); }
    }

    public ImageFormat SaveFormat
    {
        // An unknown stored format falls back to the enum's default value rather than failing.
        get => ImageFormats.Parse(GetText(Keys.SaveFormat)).GetValueOrDefault();
        set { SetText(Keys.SaveFormat, ImageFormats.RawValue(value)); PostChange(); }
    }

    public ImageFormat UploadFormat
    {
        get => ImageFormats.Parse(GetText(Keys.UploadFormat)).GetValueOrDefault();
        set { SetText(Keys.UploadFormat, ImageFormats.RawValue(value)); PostChange(); }
    }

    /// <summary>The custom save directory, or <c>null</c> when the default Screenshots folder is used.</summary>
    public string? CustomSaveDirectory
    {
        get
        {
            var path = GetText(Keys.SaveDirectoryPath);
            // Relative paths resolve against the current directory both on read and write, so the
            // stored path is always absolute.
            return string.IsNullOrEmpty(path) ? null : Path.GetFullPath(path);
        }
        set
        {
            // An empty string clears the key so the default folder is used again.
            SetText(Keys.SaveDirectoryPath, string.IsNullOrEmpty(value) ? null : Path.GetFullPath(value));
            PostChange();
        }
    }

    /// <summary>The save directory in effect: the custom override, or the default Screenshots folder.</summary>
    public string ResolvedSaveDirectory => CustomSaveDirectory ?? DefaultSaveDirectory;

    /// <summary>The platform-neutral default save directory.</summary>
    public static string DefaultSaveDirectory => AppPaths.DefaultSaveDirectory;

    public bool IncludeCursor
    {
        get => GetFlag(Keys.IncludeCursor, false);
        set { SetFlag(Keys.IncludeCursor, value); PostChange(); }
    }

    public bool ShowTrayIcon
    {
        get => GetFlag(Keys.ShowTrayIcon, true);
        set { SetFlag(Keys.ShowTrayIcon, value); PostChange(); }
    }

    public bool IncludeWindowShadow
    {
        get => GetFlag(Keys.IncludeWindowShadow, false);
        set { SetFlag(Keys.IncludeWindowShadow, value); PostChange(); }
    }

    /// <summary>Crop is an action rather than an annotation, so it cannot be the stored default.</summary>
    public AnnotationTool AnnotationTool
    {
        get
        {
            var parsed = AnnotationTools.Parse(GetText(Keys.AnnotationTool));
            // Crop is mapped to Pen on read as well, so a stored "crop" never becomes the active
            // tool.
            return parsed is null or AnnotationTool.Crop ? AnnotationTool.Pen : parsed.Value;
        }
        set { SetText(Keys.AnnotationTool, value.RawValue()); PostChange(); }
    }

    public double AnnotationStrokeWidth
    {
        get
        {
            var value = GetDecimal(Keys.AnnotationStrokeWidth, 0.0);
            // Zero, negative or unparsable widths fall back to the default; positive values are
            // not clamped here, so callers apply ClampStrokeWidth.
            return value > 0.0 ? value : AnnotationStyle.DefaultStrokeWidth;
        }
        // The value is stored as given, without clamping or a positive check.
        set { SetDecimal(Keys.AnnotationStrokeWidth, value); PostChange(); }
    }

    /// <summary>The annotation colour as <c>#RRGGBB</c>.</summary>
    public string AnnotationColorHex
    {
        // The hex text is not validated; a malformed value is handled only by the AnnotationColor
        // property.
        get => GetText(Keys.AnnotationColorHex) ?? DefaultAnnotationColorHex;
        set { SetText(Keys.AnnotationColorHex, value); PostChange(); }
    }

    /// <summary>The annotation colour, falling back to <see cref="Settings.AnnotationColor.Default"/> on a malformed value.</summary>
    public AnnotationColor AnnotationColor => Settings.AnnotationColor.FromHex(AnnotationColorHex) ?? Settings.AnnotationColor.Default;

    /// <summary>Days until the next share upload expires; <c>0</c> keeps it permanent.</summary>
    public int ShareExpirationDays
    {
        // Any stored integer, including a negative one, is returned as is.
        get => GetNumber(Keys.ShareExpirationDays, 0);
        set { SetNumber(Keys.ShareExpirationDays, value); PostChange(); }
    }

    public bool SendAnalytics
    {
        get => GetFlag(Keys.SendAnalytics, false);
        set { SetFlag(Keys.SendAnalytics, value); PostChange(); }
    }

    public AppLanguage AppLanguage
    {
        get => AppLanguages.FromRawValue(GetText(Keys.AppLanguage));
        set { SetText(Keys.AppLanguage, AppLanguages.RawValue(value)); PostChange(); }
    }

    /// <summary>The API base URL, falling back to <see cref="FallbackApiBaseUrl"/> for a missing or malformed value.</summary>
    public Uri ApiBaseUrl
    {
        // A stored value that is not an absolute http or https address with a host is ignored in
        // favour of the fallback.
        get => ParseApiBaseUrl(GetText(Keys.ApiBaseUrl)) ?? FallbackApiBaseUrl;
        // The setter does not validate, so a non-http URI is stored and then ignored on read.
        set { SetText(Keys.ApiBaseUrl, value.ToString()); PostChange(); }
    }

    /// <summary>The culture name in effect for the user's language preference.</summary>
    public string ResolvedCultureName => AppLanguages.ResolveCulture(AppLanguage).Name;

    // MARK: - Raw access

    /// <summary>Whether a value is stored for <paramref name="key"/>.</summary>
    public bool Has(string key) => _store.ContainsKey(key);

    /// <summary>The stored string for <paramref name="key"/>, or <paramref name="fallback"/> when never set.</summary>
    public string? GetText(string key, string? fallback = null) => _store.TryGetString(key, out var value) ? value : fallback;

    /// <summary>Stores a string value; <c>null</c> removes the key.</summary>
    public void SetText(string key, string? value) => _store.SetString(key, value);

    /// <summary>The stored boolean for <paramref name="key"/>, or <paramref name="fallback"/> when missing or unparsable.</summary>
    public bool GetFlag(string key, bool fallback) =>
        _store.TryGetString(key, out var value) && bool.TryParse(value, out var flag) ? flag : fallback;

    /// <summary>Stores a boolean value.</summary>
    public void SetFlag(string key, bool value) => _store.SetString(key, value ? "true" : "false");

    /// <summary>The stored integer for <paramref name="key"/>, or <paramref name="fallback"/> when missing or unparsable.</summary>
    public int GetNumber(string key, int fallback) =>
        _store.TryGetString(key, out var value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number
            : fallback;

    /// <summary>Stores an integer value.</summary>
    public void SetNumber(string key, int value) => _store.SetString(key, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>The stored number for <paramref name="key"/>, or <paramref name="fallback"/> when missing or unparsable.</summary>
    public double GetDecimal(string key, double fallback) =>
        _store.TryGetString(key, out var value) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number
            : fallback;

    /// <summary>Stores a number value.</summary>
    public void SetDecimal(string key, double value) => _store.SetString(key, value.ToString("R", CultureInfo.InvariantCulture));

    /// <summary>Reads <paramref name="key"/> as JSON, or <c>null</c> when missing or malformed.</summary>
    public T? GetJson<T>(string key) where T : class
    {
        // A missing, empty or whitespace value returns null without attempting to deserialize.
        if (!_store.TryGetString(key, out var json) || string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // Only JsonException is caught, so other deserialization failures propagate to the
            // caller.
            return System.Text.Json.JsonSerializer.Deserialize<T>(json);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>Encodes <paramref name="value"/> as JSON under <paramref name="key"/>. <c>null</c> removes the key.</summary>
    public void SetJson<T>(string key, T? value) where T : class =>
        _store.SetString(key, value is null ? null : System.Text.Json.JsonSerializer.Serialize(value));

    /// <summary>Removes the value for <paramref name="key"/>.</summary>
    public void Clear(string key) => _store.SetString(key, null);

    /// <summary>Raises <see cref="Changed"/>.</summary>
    public void PostChange() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>Restores the three momentary capture shortcuts to their default assignments.</summary>
    public void ResetCaptureShortcuts()
    {
        // Assignment goes through CaptureShortcutKinds rather than the properties directly, so the
        // per-kind rules there apply to each reset.
        foreach (var kind in CaptureShortcutKinds.All)
        {
            CaptureShortcutKinds.Assign(kind, CaptureShortcutKinds.DefaultShortcut(kind), this);
        }
    }

    private KeyboardShortcut ReadShortcut(string keyCodeKey, string modifiersKey) =>
        new(GetNumber(keyCodeKey, 0), (ShortcutModifiers)(uint)GetNumber(modifiersKey, 0));

    private void WriteShortcut(KeyboardShortcut shortcut, string keyCodeKey, string modifiersKey)
    {
        SetNumber(keyCodeKey, shortcut.VirtualKey);
        // The double cast through uint keeps the raw bits so ReadShortcut's reverse cast restores
        // the same flags.
        SetNumber(modifiersKey, (int)(uint)shortcut.Modifiers);
    }

    private static Uri? ParseApiBaseUrl(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri)) return null;
        // The scheme check rejects absolute URIs such as file paths that Uri.TryCreate would
        // otherwise accept.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
        // A host is required so that a value such as "http:" alone is rejected.
        return string.IsNullOrEmpty(uri.Host) ? null : uri;
    }

    private static Dictionary<string, string> BuildRegisteredDefaults()
    {
        string Modifier(ShortcutModifiers value) => ((int)(uint)value).ToString(CultureInfo.InvariantCulture);
        // Every value is written with the invariant culture, so the Get methods that parse with
        // the invariant culture always read them back.
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [Keys.CaptureKeyCode] = KeyboardShortcut.DefaultCapture.VirtualKey.ToString(CultureInfo.InvariantCulture),
            [Keys.CaptureModifiers] = Modifier(KeyboardShortcut.DefaultCapture.Modifiers),
            [Keys.CaptureWindowKeyCode] = KeyboardShortcut.DefaultCaptureWindow.VirtualKey.ToString(CultureInfo.InvariantCulture),
            [Keys.CaptureWindowModifiers] = Modifier(KeyboardShortcut.DefaultCaptureWindow.Modifiers),
            [Keys.CaptureScreenKeyCode] = KeyboardShortcut.DefaultCaptureScreen.VirtualKey.ToString(CultureInfo.InvariantCulture),
            [Keys.CaptureScreenModifiers] = Modifier(KeyboardShortcut.DefaultCaptureScreen.Modifiers),
            [Keys.SaveFormat] = ImageFormats.RawValue(ImageFormat.Png),
            [Keys.IncludeCursor] = "false",
            [Keys.ApiBaseUrl] = DefaultApiBaseUrl,
            [Keys.SendAnalytics] = "false",
            [Keys.ShowTrayIcon] = "true",
            [Keys.IncludeWindowShadow] = "false",
            [Keys.AnnotationTool] = AnnotationTools.RawValue(AnnotationTool.Pen),
            [Keys.AnnotationStrokeWidth] = AnnotationStyle.DefaultStrokeWidth.ToString("R", CultureInfo.InvariantCulture),
            [Keys.AnnotationColorHex] = DefaultAnnotationColorHex,
            [Keys.ShareExpirationDays] = "0",
            [Keys.UploadFormat] = ImageFormats.RawValue(ImageFormat.Png),
            [Keys.AppLanguage] = AppLanguages.RawValue(AppLanguage.System),
        };
    }
}
