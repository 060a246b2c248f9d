using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using Plugin.NFC;
using Xunit;

// The app holds static state (App.mp, App.fds, home.ip, the NFC reader).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NFCClock.Tests;

/// <summary>The server stand-in, started on a loopback port for the tests that send.</summary>
public class ServerFixture : IDisposable
{
    public readonly string m_szUrl;
    readonly string m_szClockings = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
    readonly Process m_process;

    public ServerFixture()
    {
        TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        m_szUrl = "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port + "/";
        listener.Stop();
        string szServer = AppContext.BaseDirectory.Replace(Path.Combine("tests", "NFCClock.Tests"), Path.Combine("stubs", "Server")) + "Server.dll";
        m_process = Process.Start(new ProcessStartInfo("dotnet", [szServer, "--urls", m_szUrl, "--Clockings", m_szClockings]) { RedirectStandardOutput = true });
        using HttpClient http = new HttpClient();
        TestPhone.WaitFor(() =>
        {
            try
            {
                return http.GetAsync(m_szUrl + "Settings").Wait(1000);
            }
            catch (AggregateException)
            {
                return false;
            }
        });
    }

    public List<Dictionary<string, string>> Clockings()
    {
        return File.Exists(m_szClockings)
            ? File.ReadAllLines(m_szClockings).Select(szLine => JsonSerializer.Deserialize<Dictionary<string, string>>(szLine)).ToList()
            : new List<Dictionary<string, string>>();
    }

    public void Dispose()
    {
        m_process.Kill(true);
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}

public static class TestPhone
{
    /// <summary>A phone whose Preferences file holds saved, as after an earlier run.</summary>
    public static Phone Start(Dictionary<string, string> saved)
    {
        string szPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        File.WriteAllText(szPath, JsonSerializer.Serialize(saved));
        CrossNFC.Current.IsEnabled = true;
        // As on the phone stand-in: without this, xunit waits for the app's async void handlers,
        // and one awaiting an alert never ends without a platform.
        SynchronizationContext.SetSynchronizationContext(null);
        return new Phone(szPath);
    }

    public static void WaitFor(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(20))
            Thread.Sleep(50);
        Assert.True(condition());
    }
}
