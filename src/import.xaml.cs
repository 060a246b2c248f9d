/*
 * Fetches the phone's settings: the entered ID goes encrypted to the Settings query at the entered
 * server address. An OK reply's JSON is written to Preferences, loaded into App.mp and applied to
 * home before this page is popped; any other reply or a failed send is shown in lblMessage.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace NFCClock.Views;

public partial class import : ContentPage
{
    public import()
    {
        InitializeComponent();
    }

    async void Import_Tapped(object sender, System.EventArgs e)
    {
        if (string.IsNullOrEmpty(tbServer.Text) || string.IsNullOrEmpty(tbID.Text))
        {
            await DisplayAlert("Import", "Please fill in the server and ID before importing", "Close");
            return;
        }
        // The address is set on App.mp because CallServerFunctionRetry prefixes it to the query,
        // but it is saved to Preferences only on an OK reply, so a failed import leaves the saved
        // server unchanged.
        App.mp.m_szServer = tbServer.Text;
        string szFunc = "Settings?id=" + App.Encrypt(tbID.Text);
        App.mp.CallServerFunctionRetry(szFunc, false, HandleImport, HandleImportFail, false, szFunc);
    }

    public bool HandleImport(string szIn)
    {
        // An OK reply is "OK" followed directly by the JSON object, hence the two characters
        // skipped below.
        if (!szIn.StartsWith("OK"))
        {
            lblMessage.Text = szIn;
            return true;
        }
        Preferences.Default.Set("Server", App.mp.m_szServer);
        Preferences.Default.Set("ID", tbID.Text);
        // The reply's keys are the Preferences keys that MainProgram loads its settings from.
        foreach (KeyValuePair<string, string> setting in JsonSerializer.Deserialize<Dictionary<string, string>>(szIn.Substring(2)))
            Preferences.Default.Set(setting.Key, setting.Value);
        App.mp.LoadSettings();
        home.ip.BrandPage();
        Navigation.PopAsync();
        return true;
    }

    public bool HandleImportFail(FailData fd)
    {
        lblMessage.Text = fd.error;
        return true;
    }
}
