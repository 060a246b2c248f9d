/*
 * Listens for one NFC tag read in a popup, then sends a clocking request built from the tag text,
 * stored unit settings, the home page's direction and, when a fix is available, the device
 * location. The constructor subscribes and starts listening. The read handler awaits
 * ClockingAsync, then unsubscribes, stops listening and closes. ClockingAsync passes a primary and
 * a retry request, differing only in rotaid, to CallServerFunctionRetry, with HandleClock and
 * HandleClockFail as callbacks that report back to the home page.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Plugin.NFC;

namespace NFCClock.Views;

public partial class WaitPopup : CommunityToolkit.Maui.Views.Popup
{
    public int openCount;
    /// <summary>
    /// Home page that shows status text and alerts and supplies the direction value sent with each
    /// clocking.
    /// </summary>
    home m_hm;


    public WaitPopup(home hm)
    {        
        m_hm = hm;
        InitializeComponent();

		// The handler is attached before listening starts, so the first read after StartListening
		// reaches it.
		CrossNFC.Current.OnMessageReceived += Current_OnMessageReceived;

		img.Source = ImageSource.FromFile("nfc.png");
		CrossNFC.Current.StartListening();
    }

    /// <summary>
    /// Lets only one tag be processed; Cancel also clears it, so a read arriving after Cancel is
    /// ignored.
    /// </summary>
    bool singleread = true;
    async void Current_OnMessageReceived(ITagInfo tagInfo)
    {
        // A tag with no records is skipped and listening goes on; only the first record's message
        // is used.
        if (tagInfo.Records.Length > 0 && singleread)
        {
            singleread = false;
            await ClockingAsync(tagInfo.Records[0].Message);
            // Unsubscribing happens only after the send call returns; meanwhile the cleared flag
            // blocks further reads.
            CrossNFC.Current.OnMessageReceived -= Current_OnMessageReceived;
            CrossNFC.Current.StopListening();
            Close();
        }
    }


    
    public async Task ClockingAsync(string message)
	{
        string rotaid = "";
        string rotaidfail = "";
        string szUnit = "";
        string szTag = "";

        // With m_szFrontBack "1" the roles swap: the stored unit ID is sent as the tag and the tag
        // text as the unit; otherwise the stored unit and the tag text are used.
        if (App.mp.m_szFrontBack == "1")
        {
            szTag = App.mp.m_szUnitID;
            szUnit = message;
        }
        else
        {
            szUnit = App.mp.m_szUnit;
            szTag = message;
        }

        try
        {
            Location location = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.High, TimeSpan.FromSeconds(10)));
            // A null location (no fix) goes to the fallback below, as a thrown exception does.
            if (location != null)
            {
                // A mock-provider fix sets rotaid to "10" and the retry's to "11"; a real fix
                // leaves both empty.
                if (location.IsFromMockProvider)
                {
                    rotaid = "10";
                    rotaidfail = "11";
                }

                // geotime is the fix's own timestamp in local time, while ts is the moment of
                // clocking; both go to the server.
                DateTime geotime = location.Timestamp.DateTime.ToLocalTime();
                DateTime ts = DateTime.Now;

                string szMessage = "Tag ID: " + message;
                szMessage += "\r\nTime: " + ts.ToString("dd/MM/yy HH:mm");
                szMessage += "\r\nLatitude: " + location.Latitude.ToString() + ", Longitude: " + location.Longitude.ToString() + "\r\n";
				m_hm.SetMessage(szMessage);

                string szFunc = "MultiQRAndLocate?" +
                       "wandtime=" + App.Encrypt(ts.ToString("yyyy-MM-dd HH:mm:ss")) +
                       "&wandID=" + App.Encrypt(szTag) +
                       "&buttonID=" + App.Encrypt(szUnit) +
                       "&direction=" + App.Encrypt(m_hm.m_dirn) +
                       "&latitude=" + App.Encrypt(location.Latitude.ToString()) +
                       "&longitude=" + App.Encrypt(location.Longitude.ToString()) +
                       "&geotime=" + App.Encrypt(geotime.ToString("yyyy-MM-dd HH:mm:ss")) +
                       "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                       "&rotaid=" + App.Encrypt(rotaid);

                // Same request as szFunc except rotaid, which takes rotaidfail.
                string szRetryFunc = "MultiQRAndLocate?" +
                       "wandtime=" + App.Encrypt(ts.ToString("yyyy-MM-dd HH:mm:ss")) +
                       "&wandID=" + App.Encrypt(szTag) +
                       "&buttonID=" + App.Encrypt(szUnit) +
                       "&direction=" + App.Encrypt(m_hm.m_dirn) +
                       "&latitude=" + App.Encrypt(location.Latitude.ToString()) +
                       "&longitude=" + App.Encrypt(location.Longitude.ToString()) +
                       "&geotime=" + App.Encrypt(geotime.ToString("yyyy-MM-dd HH:mm:ss")) +
                       "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                       "&rotaid=" + App.Encrypt(rotaidfail);


                App.mp.CallServerFunctionRetry(szFunc, false,
                    HandleClock,
                    HandleClockFail,
                    true,
                    szRetryFunc);

            }
            else
                throw new InvalidOperationException("No location fix");
		}
		catch
		{
            // When the location lookup throws (timeout, permission, disabled) or gives no fix, the
            // clocking is still sent, with a single space in place of latitude, longitude and geotime.
            DateTime ts = DateTime.Now;
            string szMessage = "Tag ID: " + message;
            szMessage += "\r\nTime: " + ts.ToString("dd/MM/yy HH:mm") + "\r\n";
            m_hm.SetMessage(szMessage);

            string szFunc = "MultiQRAndLocate?" +
                       "wandtime=" + App.Encrypt(ts.ToString("yyyy-MM-dd HH:mm:ss")) +
                       "&wandID=" + App.Encrypt(szTag) +
                       "&buttonID=" + App.Encrypt(szUnit) +
                       "&direction=" + App.Encrypt(m_hm.m_dirn) +
                       "&latitude=" + App.Encrypt(" ") +
                       "&longitude=" + App.Encrypt(" ") +
                       "&geotime=" + App.Encrypt(" ") +
                       "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                       "&rotaid=" + App.Encrypt(rotaid);

            string szRetryFunc = "MultiQRAndLocate?" +
                       "wandtime=" + App.Encrypt(ts.ToString("yyyy-MM-dd HH:mm:ss")) +
                       "&wandID=" + App.Encrypt(szTag) +
                       "&buttonID=" + App.Encrypt(szUnit) +
                       "&direction=" + App.Encrypt(m_hm.m_dirn) +
                       "&latitude=" + App.Encrypt(" ") +
                       "&longitude=" + App.Encrypt(" ") +
                       "&geotime=" + App.Encrypt(" ") +
                       "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                       "&rotaid=" + App.Encrypt(rotaidfail);

            App.mp.CallServerFunctionRetry(szFunc, false,
                HandleClock,
                HandleClockFail,
                true,
                szRetryFunc);
        }
    }

    /// <summary>
    /// Success needs a reply of at least two characters starting with "OK", so "OK12" counts and
    /// "O" or "ERR" do not. On success, stored failed clockings are reloaded and sent again. True
    /// is returned in every case.
    /// </summary>
    public bool HandleClock(string szIn)
    {
        if (szIn.Length >= 2)
		{
			if (szIn.Substring(0, 2) == "OK")
			{
                m_hm.AddMessage("Sent successfully\r\n");
                App.mp.LoadFailData();
                App.mp.SendFailData();

            }
		}

        return true;
    }

    /// <summary>
    /// The failed clocking is added to App.fds and saved before the user is told, so it is kept for
    /// the resend that follows a later success. The status text is replaced by the error.
    /// </summary>
    public bool HandleClockFail(FailData fd)
	{
        App.fds.Add(fd);
        App.mp.SaveFailData();

        m_hm.DisplayAlert("Send Failure", fd.error, "OK");
        m_hm.SetMessage(fd.error);
        return true;
    }

    /// <summary>
    /// Clears the flag so a read already under way will not clock, then stops listening and closes
    /// as after a read.
    /// </summary>
    private void btnCancel_Clicked(object sender, EventArgs e)
    {
        singleread = false;
        CrossNFC.Current.OnMessageReceived -= Current_OnMessageReceived;
        CrossNFC.Current.StopListening();
        Close();
    }
}
