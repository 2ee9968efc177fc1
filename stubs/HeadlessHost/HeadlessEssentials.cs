// Stands in for the Android implementations of the Essentials the app reads on the device: AppInfo, Preferences,
// SecureStorage, FileSystem, DeviceInfo, DeviceDisplay and Connectivity (on plain net10.0 they throw or return zeros).
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Networking;

namespace Headless;

/// Installs the stand-ins through the facades' internal static SetDefault/SetCurrent (reflection), before the app is built.
/// The data folder is the app's private folder: Preferences and SecureStorage live in settings.json there (so a saved
/// session resumes at the next start), and LocalApplicationData points there (as Android maps it into the app's folder).
/// Settings: HEADLESS_IDIOM=Tablet makes the device a tablet (default a phone); HEADLESS_DISPLAY=720x1280@1.75 is its screen
/// in pixels at a density (default 1080x2400@2.625).
public static class HeadlessEssentials
{
    public static void Install(HeadlessHost host, Assembly app)
    {
        var dir = Directory.CreateDirectory(host.DataDir).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        var store = new SettingsFile(Path.Combine(dir, "settings.json"));
        var appInfo = new AppInfoStub(app);
        // Android gives each app the folder /data/data/<package>/ (the app keeps its photos and signatures there).
        Directory.CreateDirectory($"/data/data/{appInfo.PackageName}");
        Set(typeof(AppInfo), "SetCurrent", appInfo);
        Set(typeof(Preferences), "SetDefault", new PreferencesStub(store));
        Set(typeof(SecureStorage), "SetDefault", new SecureStorageStub(store));
        Set(typeof(FileSystem), "SetCurrent", new FileSystemStub(dir));
        Set(typeof(DeviceInfo), "SetCurrent", new DeviceInfoStub());
        Set(typeof(DeviceDisplay), "SetCurrent", new DeviceDisplayStub());
        Set(typeof(Connectivity), "SetCurrent", new ConnectivityStub());
        HeadlessOutside.Install(host);
        // VersionTracking needs no stand-in: its real implementation runs on the Preferences + AppInfo stand-ins.
        // MainThread needs no stand-in: the app's MainThreadBridgeInitializer binds it to the dispatcher.
    }

    internal static void Set(Type facade, string method, object impl) =>
        (facade.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)
            ?? throw new MissingMethodException(facade.Name, method)).Invoke(null, [impl]);

    /// The app's name and version come from its assembly (Version in its project file).
    sealed class AppInfoStub(Assembly app) : IAppInfo
    {
        public string PackageName => app.GetName().Name!.ToLowerInvariant();
        public string Name => app.GetName().Name!;
        public string VersionString => (app.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "1.0").Split('+')[0];
        public Version Version => Version.TryParse(VersionString.Split('-')[0], out var v) ? v : new(1, 0);
        public string BuildString => "1";
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
        public void ShowSettingsUI() { }
    }

    /// Sections of string values in one JSON file, written on every change.
    sealed class SettingsFile(string path)
    {
        readonly Dictionary<string, Dictionary<string, string>> _sections = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path))!
            : new();

        public T Use<T>(string section, Func<Dictionary<string, string>, T> use)
        {
            lock (_sections)
            {
                if (!_sections.TryGetValue(section, out var values)) _sections[section] = values = new();
                var result = use(values);
                File.WriteAllText(path, JsonSerializer.Serialize(_sections, new JsonSerializerOptions { WriteIndented = true }));
                return result;
            }
        }
    }

    sealed class PreferencesStub(SettingsFile file) : IPreferences
    {
        static string Section(string? sharedName) => sharedName is null ? "preferences" : "preferences." + sharedName;
        public bool ContainsKey(string key, string? sharedName = null) => file.Use(Section(sharedName), v => v.ContainsKey(key));
        public void Remove(string key, string? sharedName = null) => file.Use(Section(sharedName), v => v.Remove(key));
        public void Clear(string? sharedName = null) => file.Use(Section(sharedName), v => { v.Clear(); return 0; });
        public void Set<T>(string key, T value, string? sharedName = null) => file.Use(Section(sharedName), v =>
        {
            if (value is null) return v.Remove(key);          // as on Android: setting null removes the key
            v[key] = value switch
            {
                DateTime d => d.ToString("O"),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString()!,
            };
            return true;
        });
        public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
            file.Use(Section(sharedName), v => v.TryGetValue(key, out var s) ? Parse<T>(s) : defaultValue);

        static T Parse<T>(string s) => typeof(T) == typeof(DateTime)
            ? (T)(object)DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
            : (T)Convert.ChangeType(s, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
    }

    sealed class SecureStorageStub(SettingsFile file) : ISecureStorage
    {
        public Task<string?> GetAsync(string key) => Task.FromResult(file.Use("securestorage", v => v.TryGetValue(key, out var s) ? s : null));
        public Task SetAsync(string key, string value) => Task.FromResult(file.Use("securestorage", v => v[key] = value));
        public bool Remove(string key) => file.Use("securestorage", v => v.Remove(key));
        public void RemoveAll() => file.Use("securestorage", v => { v.Clear(); return 0; });
    }

    sealed class FileSystemStub(string dir) : IFileSystem
    {
        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(dir, "cache")).FullName;
        public string AppDataDirectory => dir;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    sealed class DeviceInfoStub : IDeviceInfo
    {
        public string Model => "Headless";
        public string Manufacturer => "Headless";
        public string Name => "Headless";
        public string VersionString => "14";
        public Version Version => new(14, 0);
        public DevicePlatform Platform => DevicePlatform.Android;
        public DeviceIdiom Idiom => string.Equals(Environment.GetEnvironmentVariable("HEADLESS_IDIOM"), "Tablet", StringComparison.OrdinalIgnoreCase)
            ? DeviceIdiom.Tablet : DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Virtual;
    }

    sealed class DeviceDisplayStub : IDeviceDisplay
    {
        public bool KeepScreenOn { get; set; }
        public DisplayInfo MainDisplayInfo => Environment.GetEnvironmentVariable("HEADLESS_DISPLAY")?.Split('x', '@')
            .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray() is [var w, var h, var d]
            ? new(w, h, d, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60)
            : new(1080, 2400, 2.625, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60);
        public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
    }

    sealed class ConnectivityStub : IConnectivity
    {
        public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.WiFi];
        public NetworkAccess NetworkAccess => NetworkAccess.Internet;
        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
    }
}
