/*
 * Loads the settings from Preferences into fields and sends queries to the server as GETs of the
 * server address plus the query, passing the reply or the failure to callbacks. The failed queries
 * in App.fds are saved to Preferences as JSON, reloaded by the constructor and resent by
 * SendFailData. The constructor also creates and saves a unique ID when none is saved yet.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace NFCClock;

public class MainProgram
{
    static readonly HttpClient m_http = new HttpClient();
    /// <summary>
    /// FailData keeps its values in public fields, which System.Text.Json skips unless
    /// IncludeFields is set; without it, saved entries would come back with an empty error and
    /// func.
    /// </summary>
    static readonly JsonSerializerOptions m_jsonOptions = new JsonSerializerOptions { IncludeFields = true };

    public string m_szServer = "";
    public string m_szID = "";
    public string m_szName = "";
    public string m_szColour = "";
    public string m_szincolour = "";
    public string m_szoutcolour = "";
    public string m_szfrontimage = "";
    public string m_szfronttext = "";
    public string m_szFrontBack = "";
    public string m_szUnitID = "";
    public string m_szUnit = "";

    public MainProgram()
    {
        LoadSettings();
        m_szUnit = Preferences.Default.Get("Unit", "");
        App.m_szUnique = Preferences.Default.Get("Unique", "");
        if (App.m_szUnique == "")
            CreateUniqueIdentifier();
        LoadFailData();
    }

    public void LoadSettings()
    {
        m_szServer = Preferences.Default.Get("Server", "");
        m_szID = Preferences.Default.Get("ID", "");
        m_szName = Preferences.Default.Get("Name", "");
        m_szColour = Preferences.Default.Get("Colour", "");
        m_szincolour = Preferences.Default.Get("InColour", "");
        m_szoutcolour = Preferences.Default.Get("OutColour", "");
        m_szfrontimage = Preferences.Default.Get("FrontImage", "");
        m_szfronttext = Preferences.Default.Get("FrontText", "");
        m_szFrontBack = Preferences.Default.Get("FrontBack", "");
        m_szUnitID = Preferences.Default.Get("UnitID", "");
    }

    public void CreateUniqueIdentifier()
    {
        App.m_szUnique = Guid.NewGuid().ToString();
        Preferences.Default.Set("Unique", App.m_szUnique);
    }

    /// <summary>
    /// Sends m_szServer + szFunc and hands the reply to fnOK. A failed send is tried once more as
    /// szRetryFunc when bRetry is set; a send that still fails goes to fnFail with szRetryFunc.
    /// </summary>
    public async Task CallServerFunctionRetry(string szFunc, bool bWait, Func<string, bool> fnOK, Func<FailData, bool> fnFail, bool bRetry, string szRetryFunc)
    {
        string szReply;
        try
        {
            szReply = await m_http.GetStringAsync(m_szServer + szFunc);
        }
        catch (Exception ex)
        {
            // The retry passes false for bRetry, so the query is tried at most once more; in both
            // branches a final failure reaches fnFail with szRetryFunc, not szFunc, as the query
            // to store.
            if (bRetry)
                await CallServerFunctionRetry(szRetryFunc, bWait, fnOK, fnFail, false, szRetryFunc);
            else
                fnFail(new FailData { error = ex.Message, func = szRetryFunc });
            return;
        }
        // fnOK is called outside the try, so an exception it throws reaches the caller instead of
        // counting as a failed send.
        fnOK(szReply);
    }

    public void SaveFailData()
    {
        Preferences.Default.Set("FailData", JsonSerializer.Serialize(App.fds, m_jsonOptions));
    }

    public void LoadFailData()
    {
        string szData = Preferences.Default.Get("FailData", "");
        App.fds = szData == "" ? new List<FailData>() : JsonSerializer.Deserialize<List<FailData>>(szData, m_jsonOptions);
    }

    public async Task SendFailData()
    {
        // Iterating over a copy lets the OK callback remove entries from App.fds while the loop
        // runs; each query is awaited before the next one is sent.
        foreach (FailData fd in App.fds.ToList())
        {
            await CallServerFunctionRetry(fd.func, false, szReply =>
            {
                if (szReply.StartsWith("OK"))
                {
                    // Every entry with the same query is removed, duplicates included, and the
                    // shorter list is saved at once; a query that fails again or gets a reply not
                    // starting with OK stays stored.
                    App.fds.RemoveAll(f => f.func == fd.func);
                    SaveFailData();
                }
                return true;
            }, fdAgain => true, false, fd.func);
        }
    }
}
