using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using NFCClock.Views;
using Xunit;

namespace NFCClock.Tests;

[Collection("server")]
public class ClockingTests(ServerFixture server)
{
    Phone Start(string szFrontBack = "", string szFailData = "")
    {
        return TestPhone.Start(new Dictionary<string, string>
        {
            ["Server"] = server.m_szUrl, ["ID"] = "1001", ["Colour"] = "#B97A57", ["FrontBack"] = szFrontBack, ["UnitID"] = "GATE-01",
            ["Unit"] = "7", ["Unique"] = "old-unique", ["FailData"] = szFailData
        });
    }

    Dictionary<string, string> Clock(Phone phone, string szTag)
    {
        // The file is shared by every test in the collection, so the count is taken first and the
        // wait ends only on this clocking's line.
        int nBefore = server.Clockings().Count;
        phone.Run("tap btnClockIn");
        Assert.IsType<WaitPopup>(phone.Top());
        phone.Run("tag " + szTag);
        TestPhone.WaitFor(() => server.Clockings().Count > nBefore);
        return server.Clockings()[^1];
    }

    [Fact]
    public void AClockingReachesTheServer()
    {
        Phone phone = Start();
        phone.Run("type tbUnit 42");

        Dictionary<string, string> clocking = Clock(phone, "DOOR-7");

        Assert.Equal("DOOR-7", clocking["wandID"]);
        Assert.Equal("42", clocking["buttonID"]);
        Assert.Equal("In", clocking["direction"]);
        // The saved "old-unique" must be replaced by a new ID, which is sent in appid after the
        // staff ID and saved back to Preferences.
        Assert.NotEqual("old-unique", App.m_szUnique);
        Assert.Equal("1001 - " + App.m_szUnique, clocking["appid"]);
        Assert.Equal(App.m_szUnique, Preferences.Default.Get("Unique", ""));
        Assert.Equal("42", Preferences.Default.Get("Unit", ""));
        Assert.IsType<home>(phone.Top());
        // The reply is handled asynchronously, so the message is waited for rather than read at
        // once.
        TestPhone.WaitFor(() => home.ip.FindByName<Label>("lblMessage").Text.EndsWith("Sent successfully\r\n"));
    }

    [Fact]
    public void FrontBackSendsTheUnitIDAsWandAndTheTagAsButton()
    {
        Phone phone = Start("1");

        Dictionary<string, string> clocking = Clock(phone, "STAFF-3");

        Assert.Equal("GATE-01", clocking["wandID"]);
        Assert.Equal("STAFF-3", clocking["buttonID"]);
    }

    [Fact]
    public void AMockFixIsMarkedAndAFailedOrEmptyLookupSendsBlanks()
    {
        Phone phone = Start();

        phone.Run("gps 51.5 -0.12 mock");
        Dictionary<string, string> clocking = Clock(phone, "DOOR-7");
        Assert.Equal("51.5", clocking["latitude"]);
        Assert.Equal("-0.12", clocking["longitude"]);
        Assert.Equal("10", clocking["rotaid"]);

        // With location off the lookup throws, and the clocking carries a single space for
        // latitude and geotime and an empty rotaid.
        phone.Run("gps off");
        clocking = Clock(phone, "DOOR-7");
        Assert.Equal(" ", clocking["latitude"]);
        Assert.Equal(" ", clocking["geotime"]);
        Assert.Equal("", clocking["rotaid"]);

        // Location on without a fix makes the lookup give null; the coordinates are blank again
        // and the message still starts with the tag ID.
        phone.Run("gps none");
        clocking = Clock(phone, "DOOR-8");
        Assert.Equal(" ", clocking["latitude"]);
        Assert.StartsWith("Tag ID: DOOR-8", home.ip.FindByName<Label>("lblMessage").Text);
    }

    [Fact]
    public void AFailedSendIsStoredAndDeliveredByTheNextGoodOne()
    {
        // The stored query has a wandtime that does not decrypt, so the server answers with an
        // ERROR and the entry survives every resend.
        Phone phone = Start(szFailData: "[{\"error\":\"earlier\",\"func\":\"MultiQRAndLocate?wandtime=broken\"}]");
        // Nothing listens on port 1 on loopback, so the connection is refused and the send is
        // stored as a failure.
        App.mp.m_szServer = "http://127.0.0.1:1/";
        phone.Run("gps 51.5 -0.12 mock");

        phone.Run("tap btnClockIn");
        phone.Run("tag DOOR-8");

        // Encrypt gives the same output for the same input, so the stored query can be found by
        // its encrypted rotaid.
        TestPhone.WaitFor(() => Preferences.Default.Get("FailData", "").Contains("rotaid=" + App.Encrypt("11")));
        Assert.Contains("Connection refused", home.ip.FindByName<Label>("lblMessage").Text);
        Assert.Equal(2, App.fds.Count);

        App.mp.m_szServer = server.m_szUrl;
        int nBefore = server.Clockings().Count;
        // A good send also resends the stored queries: two new lines arrive, the DOOR-9 clocking
        // and then the resent DOOR-8 one, and only the entry the server rejects stays in App.fds.
        Clock(phone, "DOOR-9");

        TestPhone.WaitFor(() => server.Clockings().Count == nBefore + 2);
        Assert.Equal("11", server.Clockings()[^1]["rotaid"]);
        Assert.Equal("DOOR-8", server.Clockings()[^1]["wandID"]);
        TestPhone.WaitFor(() => App.fds.Count == 1);
        Assert.Equal("earlier", App.fds[0].error);
        Assert.DoesNotContain(App.Encrypt("DOOR-8"), Preferences.Default.Get("FailData", ""));
    }

    [Fact]
    public void AFailedSendIsTriedOnceMoreWithTheRetryQuery()
    {
        Start();
        string szReply = null;

        // The unknown path gets a non-success status, so GetStringAsync throws and the retry
        // query, a valid Settings request, supplies the OK reply.
        App.mp.CallServerFunctionRetry("NoSuchFunction", false, sz => { szReply = sz; return true; }, fd => true, true, "Settings?id=" + App.Encrypt("1001")).Wait();

        Assert.StartsWith("OK", szReply);
    }

    [Fact]
    public void AnEmptyStaffIDNFCOffAndCancelSendNothing()
    {
        Phone phone = Start();
        int nBefore = server.Clockings().Count;

        // An empty staff ID and then NFC off each leave home on top with no popup; after Cancel, a
        // presented tag must produce no clocking.
        phone.Run("type tbUnit ");
        phone.Run("tap btnClockIn");
        Assert.IsType<home>(phone.Top());

        phone.Run("type tbUnit 42");
        phone.Run("nfc off");
        phone.Run("tap btnClockIn");
        Assert.IsType<home>(phone.Top());

        phone.Run("nfc on");
        phone.Run("tap btnClockIn");
        phone.Run("tap btnCancel");
        Assert.IsType<home>(phone.Top());
        phone.Run("tag DOOR-7");

        // Absence cannot be waited for, so a fixed pause gives any stray send time to arrive
        // before the count is compared.
        Thread.Sleep(500);
        Assert.Equal(nBefore, server.Clockings().Count);
    }
}
