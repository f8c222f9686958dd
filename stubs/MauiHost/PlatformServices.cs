// Stand-ins for the Apple implementations of MAUI Essentials (NSUserDefaults, Keychain, file system, document
// picker, browser launch, share sheet, clipboard, mail, device info, web authenticator), which MAUI's net10.0 assembly leaves out.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Authentication;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace MauiHost;

/// <summary>
/// Install points each MAUI Essentials entry point at a host class by reflecting on its static
/// setter, and routes dispatching and main-thread checks to the given UiLoop. Preferences and
/// secure storage persist as JSON files under dataDir. Pickers, launching, sharing, clipboard, mail
/// and sign-in go through the HostSession console.
/// </summary>
static class PlatformServices
{
    /// <summary>Sets every stand-in through MAUI's internal setters.</summary>
    public static void Install(HostSession session, UiLoop loop, string dataDir)
    {
        Microsoft.Maui.Dispatching.DispatcherProvider.SetCurrent(HostDispatcherProvider.Instance);
        HostDispatcherProvider.Instance.Loop = loop;
        Set(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => !loop.IsDispatchRequired), (Action<Action>)(a => loop.Dispatch(a)));
        Set(typeof(Preferences), "SetDefault", new JsonPreferences(Path.Combine(dataDir, "preferences.json")));
        Set(typeof(SecureStorage), "SetDefault", new JsonSecureStorage(Path.Combine(dataDir, "securestorage.json")));
        Set(typeof(FileSystem), "SetCurrent", new HostFileSystem(dataDir));
        Set(typeof(FilePicker), "SetDefault", new HostFilePicker(session));
        Set(typeof(Launcher), "SetDefault", new HostLauncher(session));
        Set(typeof(Share), "SetDefault", new HostShare(session));
        Set(typeof(Clipboard), "SetDefault", new HostClipboard(session));
        Set(typeof(Email), "SetDefault", new HostEmail(session));
        Set(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        Set(typeof(WebAuthenticator), "SetDefault", new HostWebAuthenticator(session));
    }

    static void Set(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, args);
}

/// <summary>Key/value pairs in a JSON file, written on every change.</summary>
class JsonStore(string path)
{
    protected readonly Dictionary<string, string> Values =
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new() : new();
    // Written beside and moved over, so a process that ends mid-write leaves the old file whole.
    protected void Save() { lock (Values) { File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(Values)); File.Move(path + ".tmp", path, true); } }
}

sealed class JsonPreferences(string path) : JsonStore(path), IPreferences
{
    static string K(string key, string? shared) => shared is null ? key : shared + "/" + key;
    public bool ContainsKey(string key, string? sharedName = null) { lock (Values) return Values.ContainsKey(K(key, sharedName)); }
    public void Remove(string key, string? sharedName = null) { lock (Values) Values.Remove(K(key, sharedName)); Save(); }
    public void Clear(string? sharedName = null) { lock (Values) Values.Clear(); Save(); }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (Values)
        {
            if (value is null) Values.Remove(K(key, sharedName));
            else Values[K(key, sharedName)] = value switch
            {
                DateTime d => d.ToBinary().ToString(CultureInfo.InvariantCulture),
                DateTimeOffset o => o.ToString("O"),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString()!,
            };
        }
        Save();
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        string? text;
        lock (Values) if (!Values.TryGetValue(K(key, sharedName), out text)) return defaultValue;
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        object value = type == typeof(DateTime) ? DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture))
            : type == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        return (T)value;
    }
}

sealed class JsonSecureStorage(string path) : JsonStore(path), ISecureStorage
{
    public Task<string?> GetAsync(string key) { lock (Values) return Task.FromResult(Values.TryGetValue(key, out var v) ? v : null); }
    public Task SetAsync(string key, string value) { lock (Values) Values[key] = value; Save(); return Task.CompletedTask; }
    public bool Remove(string key) { bool removed; lock (Values) removed = Values.Remove(key); Save(); return removed; }
    public void RemoveAll() { lock (Values) Values.Clear(); Save(); }
}

sealed class HostFileSystem : IFileSystem
{
    public HostFileSystem(string dataDir)
    {
        AppDataDirectory = Directory.CreateDirectory(dataDir).FullName;
        CacheDirectory = Directory.CreateDirectory(Path.Combine(dataDir, "cache")).FullName;
    }
    public string CacheDirectory { get; }
    public string AppDataDirectory { get; }
    /// <summary>
    /// On the platform, bundled files can be read. Here every package file is missing: opening
    /// throws FileNotFoundException and the existence check answers false.
    /// </summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException("No app package files in the host stand-in.", filename);
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
}

sealed class HostFilePicker(HostSession session) : IFilePicker
{
    public Task<FileResult?> PickAsync(PickOptions? options = null)
    {
        var path = session.TakeFile();
        session.Print(path is null ? "[file picker] no file given (use: file PATH) — cancelled" : $"[file picker] {path}");
        // The type a picked file reports; the platform reads it from the file, here it is left generic.
        return Task.FromResult(path is null ? null : new FileResult(Path.GetFullPath(path), "application/octet-stream"));
    }
    public async Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) =>
        await PickAsync(options) is { } file ? [file] : [];
}

sealed class HostLauncher(HostSession session) : ILauncher
{
    /// <summary>
    /// Every URI is reported as openable, and opening only prints it and reports success. The
    /// platform instead hands the URI to another app.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) { session.Print($"[launcher] open {uri}"); return Task.FromResult(true); }
    public Task<bool> OpenAsync(OpenFileRequest request) { session.Print($"[launcher] open file {request.File?.FullPath}"); return Task.FromResult(true); }
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

sealed class HostShare(HostSession session) : IShare
{
    public Task RequestAsync(ShareTextRequest request) { session.Print($"[share] {request.Title}: {request.Text} {request.Uri}".TrimEnd()); return Task.CompletedTask; }
    public Task RequestAsync(ShareFileRequest request) { session.Print($"[share] {request.Title}: {request.File?.FullPath}"); return Task.CompletedTask; }
    public Task RequestAsync(ShareMultipleFilesRequest request) =>
        Task.Run(() => session.Print($"[share] {request.Title}: {string.Join(", ", request.Files?.Select(f => f.FullPath) ?? [])}"));
}

sealed class HostClipboard(HostSession session) : IClipboard
{
    string? _text;
    public bool HasText => !string.IsNullOrEmpty(_text);
    public event EventHandler<EventArgs>? ClipboardContentChanged;
    public Task SetTextAsync(string? text) { _text = text; session.Print($"[clipboard] {text}"); ClipboardContentChanged?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }
    public Task<string?> GetTextAsync() => Task.FromResult(_text);
}

sealed class HostEmail(HostSession session) : IEmail
{
    /// <summary>
    /// Mail composing is always reported as supported and only prints the message, where the
    /// platform opens a mail composer.
    /// </summary>
    public bool IsComposeSupported => true;
    public Task ComposeAsync(EmailMessage? message)
    {
        session.Print($"[mail] to {string.Join(", ", message?.To ?? [])}: {message?.Subject}\n{message?.Body}");
        return Task.CompletedTask;
    }
}

/// <summary>ASWebAuthenticationSession: opens the sign-in URL, follows its redirect and hands back the callback's query.</summary>
sealed class HostWebAuthenticator(HostSession session) : IWebAuthenticator
{
    public Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions options) => AuthenticateAsync(options, default);
    public async Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions options, CancellationToken cancellationToken)
    {
        session.Print($"[web authenticator] open {options.Url}");
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await http.GetAsync(options.Url, cancellationToken);
        var back = response.Headers.Location;
        if (back is null || !back.ToString().StartsWith(options.CallbackUrl!.ToString().TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            throw new TaskCanceledException($"the sign-in page did not return to the app ({(int)response.StatusCode})");
        session.Print($"[web authenticator] back to {back}");
        return new WebAuthenticatorResult(back);
    }
}

sealed class HostDeviceInfo : IDeviceInfo
{
    /// <summary>
    /// Model and manufacturer are fixed text, and the platform is always MacCatalyst; none of these
    /// is read from the device.
    /// </summary>
    public string Model => "MauiHost";
    public string Manufacturer => "MauiHost";
    public string Name => Environment.MachineName;
    public string VersionString => Environment.OSVersion.VersionString;
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => DevicePlatform.MacCatalyst;
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;
}
