// Stand-in for the phone. It does the platform's part: Preferences kept in a JSON file and
// Geolocation from a position that the user sets, installed through Essentials' internal SetDefault;
// then it starts the app as a phone does and reads commands from standard input, one a line.
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Storage;
using NFCClock;
using Plugin.NFC;

/// <summary>
/// Every sharedName is ignored here, so all named containers share one store, unlike MAUI's
/// Preferences, where a shared name keeps its values apart.
/// </summary>
public class FilePreferences(string szPath) : IPreferences
{
    readonly Dictionary<string, string> m_values = File.Exists(szPath)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(szPath))
        : new Dictionary<string, string>();

    public bool ContainsKey(string key, string sharedName = null)
    {
        lock (m_values) return m_values.ContainsKey(key);
    }

    public void Remove(string key, string sharedName = null)
    {
        lock (m_values) { m_values.Remove(key); Save(); }
    }

    public void Clear(string sharedName = null)
    {
        lock (m_values) { m_values.Clear(); Save(); }
    }

    public void Set<T>(string key, T value, string sharedName = null)
    {
        lock (m_values) { m_values[key] = Convert.ToString(value, CultureInfo.InvariantCulture); Save(); }
    }

    public T Get<T>(string key, T defaultValue, string sharedName = null)
    {
        lock (m_values)
            return m_values.TryGetValue(key, out string szValue) ? (T)Convert.ChangeType(szValue, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
    }

    void Save() => File.WriteAllText(szPath, JsonSerializer.Serialize(m_values));
}

public class PhoneGeolocation : IGeolocation
{
    // Null while location is off or has no fix.
    public Location m_fix;
    // Set while location is on but has no fix: the lookup gives null.
    public bool m_bNoFix;

    public bool IsListeningForeground => false;
    public bool IsEnabled => m_fix != null || m_bNoFix;
    /// <summary>
    /// Both events drop every handler, so they never fire, unlike MAUI's Geolocation, which raises
    /// LocationChanged while listening in the foreground.
    /// </summary>
    public event EventHandler<GeolocationLocationChangedEventArgs> LocationChanged { add { } remove { } }
    public event EventHandler<GeolocationListeningFailedEventArgs> ListeningFailed { add { } remove { } }

    public Task<Location> GetLastKnownLocationAsync() => Task.FromResult(m_fix);

    public Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken)
    {
        if (m_bNoFix)
            return Task.FromResult<Location>(null);
        if (m_fix == null)
            return Task.FromException<Location>(new FeatureNotEnabledException("Location is off"));
        // A phone gives the fix's time in UTC.
        return Task.FromResult(new Location(m_fix.Latitude, m_fix.Longitude, DateTimeOffset.UtcNow) { IsFromMockProvider = m_fix.IsFromMockProvider });
    }

    /// <summary>
    /// Listening never starts here: this gives false and IsListeningForeground stays false, where
    /// MAUI starts listening and gives true.
    /// </summary>
    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => Task.FromResult(false);

    public void StopListeningForeground() { }
}

public class Phone
{
    public readonly PhoneGeolocation m_gps = new PhoneGeolocation();
    public readonly Window m_window;

    public Phone(string szPreferencesPath)
    {
        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
        typeof(Preferences).GetMethod("SetDefault", flags).Invoke(null, [new FilePreferences(szPreferencesPath)]);
        typeof(Geolocation).GetMethod("SetDefault", flags).Invoke(null, [m_gps]);
        MauiApp app = MauiProgram.CreateMauiApp();
        m_window = (Window)app.Services.GetRequiredService<IApplication>().CreateWindow(null);
    }

    /// <summary>The popup, the import page or home: whichever is on top.</summary>
    public Element Top()
    {
        if (m_window.Navigation.ModalStack.Count > 0)
            return ((ContentPage)m_window.Navigation.ModalStack[^1]).Content;
        return m_window.Page.Navigation.NavigationStack[^1];
    }

    public T Find<T>(string szName) where T : Element
    {
        return Elements(Top()).OfType<T>().FirstOrDefault(e => e.StyleId == szName)
            ?? throw new ArgumentException("No " + typeof(T).Name + " named " + szName + " on this page");
    }

    static IEnumerable<Element> Elements(Element parent)
    {
        foreach (Element child in ((IVisualTreeElement)parent).GetVisualChildren().OfType<Element>())
        {
            yield return child;
            if (child is not VisualElement { IsVisible: false })
                foreach (Element element in Elements(child))
                    yield return element;
        }
    }

    public string Screen()
    {
        Element top = Top();
        StringBuilder sb = new StringBuilder("== " + top.GetType().Name + " ==\n");
        foreach (Element element in Elements(top))
        {
            if (string.IsNullOrEmpty(element.StyleId))
                continue;
            if (element is Image image)
                sb.Append(image.StyleId + ": " + (image.IsVisible ? "shown" : "hidden") + "\n");
            else if (element is VisualElement { IsVisible: false })
                continue;
            else if (element is Button button)
                sb.Append(button.StyleId + ": " + button.Text + " (" + button.BackgroundColor.ToHex() + " on " + button.TextColor.ToHex() + ")\n");
            else if (element is Label label)
                sb.Append(label.StyleId + ": " + label.Text + "\n");
            else if (element is Entry entry)
                sb.Append(entry.StyleId + ": [" + entry.Text + "]\n");
        }
        return sb.ToString();
    }

    public void Run(string szLine)
    {
        string[] words = szLine.Split(' ', 3);
        switch (words[0])
        {
            case "type":
                Find<Entry>(words[1]).Text = words.Length > 2 ? words[2] : "";
                break;
            case "tap":
                Find<Button>(words[1]).SendClicked();
                break;
            case "tag":
                NFCNdefRecord[] records = szLine.Length > 4 ? [new NFCNdefRecord { Message = szLine.Substring(4) }] : [];
                CrossNFC.Current.Present(new TagInfo { Records = records });
                break;
            case "nfc":
                CrossNFC.Current.IsEnabled = words[1] == "on";
                break;
            case "gps":
                m_gps.m_bNoFix = words[1] == "none";
                m_gps.m_fix = words[1] == "off" || m_gps.m_bNoFix ? null : new Location(double.Parse(words[1], CultureInfo.InvariantCulture),
                    double.Parse(words[2].Split(' ')[0], CultureInfo.InvariantCulture)) { IsFromMockProvider = words[2].EndsWith(" mock") };
                break;
            case "":
                break;
            default:
                throw new ArgumentException("Commands: type NAME TEXT, tap NAME, tag [TEXT], nfc on|off, gps LAT LON [mock], gps off|none, quit");
        }
    }

    static void Main(string[] args)
    {
        Phone phone = new Phone(args.Length > 0 ? args[0] : "phone.json");
        Console.Write(phone.Screen());
        string szLine;
        while ((szLine = Console.ReadLine()) != null && szLine != "quit")
        {
            try
            {
                phone.Run(szLine.Trim());
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            Console.Write(phone.Screen());
        }
    }
}
