using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using NFCClock.Views;
using Xunit;

namespace NFCClock.Tests;

[Collection("server")]
public class ImportTests(ServerFixture server)
{
    [Fact]
    public void ImportBringsHomeBackBrandedAndSavesTheSettings()
    {
        Phone phone = TestPhone.Start(new Dictionary<string, string>());

        phone.Run("type tbServer " + server.m_szUrl);
        phone.Run("type tbID 1001");
        phone.Run("tap btnImport");

        TestPhone.WaitFor(() => phone.Top() is home);
        Assert.Equal("Harbour Cleaning Ltd", phone.Find<Label>("lblCompany").Text);
        Assert.Equal("#2E7D32", phone.Find<Button>("btnClockIn").BackgroundColor.ToHex());
        Assert.Equal(server.m_szUrl, Preferences.Default.Get("Server", ""));
        Assert.Equal("1001", Preferences.Default.Get("ID", ""));
        Assert.Equal("#C62828", Preferences.Default.Get("OutColour", ""));
    }

    [Fact]
    public void AnEmptyFieldOrAnUnknownIDLeavesThePageUp()
    {
        Phone phone = TestPhone.Start(new Dictionary<string, string>());
        phone.Run("type tbServer " + server.m_szUrl);

        phone.Run("tap btnImport");
        Thread.Sleep(500);
        // With the ID empty the handler shows an alert and returns before any send, so lblMessage
        // keeps its null text.
        Assert.Null(phone.Find<Label>("lblMessage").Text);

        phone.Run("type tbID 9999");
        phone.Run("tap btnImport");
        TestPhone.WaitFor(() => phone.Find<Label>("lblMessage").Text != null);
        Assert.Equal("ERROR: no settings for ID 9999", phone.Find<Label>("lblMessage").Text);
        Assert.IsType<import>(phone.Top());
        // The server address is saved only on an OK reply, so after the rejected ID it is still
        // empty.
        Assert.Equal("", Preferences.Default.Get("Server", ""));
    }
}
