// Stand-in for the company's clocking server. It decrypts each clocking that a phone sends,
// appends it to a file of clockings (setting "Clockings") and prints it, and serves each phone's
// settings from settings.json. Start it with --urls http://127.0.0.1:PORT.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// The same key and IV as App.Encrypt in the app.
const string szKey = "NFCClock-Clocking-Key-2024-v1.00";
const string szIV = "NFCClock-IV-0001";

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
WebApplication app = builder.Build();
string szClockings = app.Configuration["Clockings"] ?? "clockings.txt";
Dictionary<string, Dictionary<string, string>> settings = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
string[] fields = ["wandtime", "wandID", "buttonID", "direction", "latitude", "longitude", "geotime", "appid", "rotaid"];

string Decrypt(string szValue)
{
    using Aes aes = Aes.Create();
    aes.Key = Encoding.UTF8.GetBytes(szKey);
    return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(szValue), Encoding.UTF8.GetBytes(szIV)));
}

app.MapGet("/MultiQRAndLocate", (HttpRequest request) =>
{
    Dictionary<string, string> clocking = new Dictionary<string, string>();
    foreach (string szField in fields)
    {
        string szValue = request.Query[szField];
        if (szValue == null)
            return "ERROR: " + szField + " is missing";
        try
        {
            clocking[szField] = Decrypt(szValue);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return "ERROR: " + szField + " does not decrypt";
        }
    }
    string szLine = JsonSerializer.Serialize(clocking);
    lock (fields)
        File.AppendAllText(szClockings, szLine + "\n");
    Console.WriteLine(szLine);
    return "OK";
});

app.MapGet("/Settings", (string id) =>
{
    string szID;
    try
    {
        szID = Decrypt(id ?? "");
    }
    catch (Exception)
    {
        return "ERROR: id does not decrypt";
    }
    return settings.TryGetValue(szID, out Dictionary<string, string> phone) ? "OK" + JsonSerializer.Serialize(phone) : "ERROR: no settings for ID " + szID;
});

app.Run();
