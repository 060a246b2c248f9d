/*
 * Runs the clock-in/clock-out page. It styles itself from the settings held on App.mp, and on a
 * tap it saves the unit text, records the direction and shows a WaitPopup if NFC is ready.
 * ClockingAsync takes a tag message and builds two MultiQRAndLocate requests, one primary and one
 * retry, with or without GPS data. It passes both to App.mp.CallServerFunctionRetry along with
 * HandleClock and HandleClockFail. A success resends stored failures, and a failure is stored and
 * its error shown.
 */
using System;
using System.IO;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Storage;
using Plugin.NFC;
using CommunityToolkit.Maui.Views;

namespace NFCClock.Views;

public partial class home : ContentPage
{
    /// <summary>
    /// The constructor sets this to the newest page, so other code can reach that instance
    /// statically.
    /// </summary>
    public static home ip;
    public int m_nRotaID = -1;
    /// <summary>
    /// Set to "In" or "Out" by Clock before the popup opens, and read later by ClockingAsync when
    /// it builds the request.
    /// </summary>
    public string m_dirn = "";
    
    public home()
	{
        InitializeComponent();

        ip = this;
        m_nRotaID = -1;
        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);
        BrandPage();

        tbUnit.Text = App.mp.m_szUnit;
        // An empty server setting sends the user to the import page. The push is not awaited, so
        // construction finishes first.
        if(App.mp.m_szServer == "")
            Navigation.PushAsync(new import());
    }

    public ImageSource? LoadImage()
    {
        // Strings of three characters or fewer count as unset. The stream factory builds a new
        // MemoryStream over the same decoded bytes each time the source is read.
        if (App.mp.m_szfrontimage.Length > 3)
        {
            byte[] bytes = Convert.FromBase64String(App.mp.m_szfrontimage);
            return ImageSource.FromStream(() => new MemoryStream(bytes));
        }
        return null;
    }
    public void BrandPage()
    {
        lblCompany.Text = App.mp.m_szName;
        lblCompany.HorizontalOptions = LayoutOptions.End;
        // A custom button colour gets white text. Otherwise the general colour is used with black
        // text, and each button is checked on its own.
        if (App.mp.m_szincolour.Length > 3)
        {
            btnClockIn.BackgroundColor = Color.FromHex(App.mp.m_szincolour);
            btnClockIn.TextColor = Colors.White;
        }
        else
        {
            btnClockIn.BackgroundColor = Color.FromHex(App.mp.m_szColour);
            btnClockIn.TextColor = Colors.Black;
        }
        if (App.mp.m_szoutcolour.Length > 3)
        {
            btnClockOut.BackgroundColor = Color.FromHex(App.mp.m_szoutcolour);
            btnClockOut.TextColor = Colors.White;
        }
        else
        {
            btnClockOut.BackgroundColor = Color.FromHex(App.mp.m_szColour);
            btnClockOut.TextColor = Colors.Black;
        }
        // LoadImage returns null when no image is configured, and in that case the image view is
        // hidden.
        if (LoadImage() != null)
        {
            img.Source = LoadImage();
            img.IsVisible = true;
        }
        else
            img.IsVisible= false;

        if (App.mp.m_szfronttext.Length > 3)
        {
            lblText.Text = App.mp.m_szfronttext;
            lblText.IsVisible = true;
        }
        else
            lblText.IsVisible = false;
        // In mode "1" the staff ID entry and pad are hidden, because ClockingAsync then takes the
        // unit from the tag message instead of from tbUnit.
        if (App.mp.m_szFrontBack=="1")
        {
            staffID.IsVisible = false;
            Pad.IsVisible = false;
        }
        else
        {
            staffID.IsVisible = true;
            Pad.IsVisible = true;
        }
    }
    public void SetMessage(string message)
    {
        lblMessage.Text = message;
    }
    public void AddMessage(string message)
    {
        lblMessage.Text += message;
    }

    void Back_Tapped(object sender, System.EventArgs e)
    {
        Navigation.PopAsync();
        // Only a change in the trimmed text creates a new identifier, but the untrimmed text is
        // what gets stored.
        if (App.mp.m_szUnit!=tbUnit.Text.Trim())
        {
            App.mp.CreateUniqueIdentifier();
        }
        App.mp.m_szUnit = tbUnit.Text;
        Preferences.Default.Set("Unit", tbUnit.Text);
    }

    async void Clock(string dirn)
    {
        // Only an exactly empty box is rejected, so text made only of spaces passes this check.
        if(tbUnit.Text=="")
        {
            await DisplayAlert("Clock In / Out", "Please fill in your Staff ID before using this feature", "Close");
            return;
        }
        if (App.mp.m_szUnit != tbUnit.Text.Trim())
        {
            App.mp.CreateUniqueIdentifier();
        }
        App.mp.m_szUnit = tbUnit.Text;
        Preferences.Default.Set("Unit", tbUnit.Text);
        m_dirn = dirn;
        try
        {
            if (CrossNFC.Current.IsAvailable && CrossNFC.Current.IsEnabled)
            {
                WaitPopup popup = new WaitPopup(this);
                // The popup is given this page and is not awaited, so Clock returns while the
                // popup is still open.
                this.ShowPopupAsync(popup);
            }
            else
                await DisplayAlert("NFC", "NFC Reader is not active", "Close");
        }
        catch (Exception exception)
        {
            await DisplayAlert("NFC", exception.Message, "Close");
        }
    }
    /// <summary>
    /// The first tag carrying records sets this to false, and later tags are ignored while it stays
    /// false.
    /// </summary>
    bool singleread = true;
    async void Current_OnMessageReceived(Plugin.NFC.ITagInfo tagInfo)
    {
        if (tagInfo.Records.Length > 0 && singleread)
        {
            singleread = false;
            await ClockingAsync(tagInfo.Records[0].Message);
        }
    }
    public async Task ClockingAsync(string message)
    {
        string rotaid = "";
        string rotaidfail = "";
        string szUnit = "";
        string szTag = "";
        // Mode "1" swaps the roles. With message "A12", the request sends wandID = m_szUnitID and
        // buttonID = "A12", and in the other mode wandID = "A12" and buttonID = m_szUnit.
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
            var location = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.High, TimeSpan.FromSeconds(10)));
            // A null location (no fix) goes to the fallback below, as a thrown exception does.
            if (location != null)
            {
                // A mocked location sends rotaid "10" first and "11" on retry. Otherwise both stay
                // empty, so the two requests are identical.
                if (location.IsFromMockProvider)
                {
                    rotaid = "10";
                    rotaidfail = "11";
                }
                // The fix's own timestamp, converted to local time, goes out as geotime next to
                // the device's current time as wandtime.
                DateTime geotime = location.Timestamp.DateTime.ToLocalTime();
                DateTime current = DateTime.Now;
                string szMessage = "Tag ID: " + message;
                szMessage += "\r\nTime: " + current.ToString("dd/MM/yy HH:mm");
                szMessage += "\r\nLatitude: " + location.Latitude.ToString() + ", Longitude: " + location.Longitude.ToString() + "\r\n";
                SetMessage(szMessage);
                // Each value is encrypted on its own before it is joined into the query. appid
                // combines m_szID and m_szUnique, separated by " - ".
                string szFunc = "MultiQRAndLocate?wandtime=" + App.Encrypt(current.ToString("yyyy-MM-dd HH:mm:ss")) +
                "&wandID=" + App.Encrypt(szTag) +
                "&buttonID=" + App.Encrypt(szUnit) +
                "&direction=" + App.Encrypt(m_dirn) +
                "&latitude=" + App.Encrypt(location.Latitude.ToString()) +
                "&longitude=" + App.Encrypt(location.Longitude.ToString()) +
                "&geotime=" + App.Encrypt(geotime.ToString("yyyy-MM-dd HH:mm:ss")) +
                "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                "&rotaid=" + App.Encrypt(rotaid);

                // This matches szFunc except that rotaid comes from rotaidfail.
                string szRetryFunc = "MultiQRAndLocate?wandtime=" + App.Encrypt(current.ToString("yyyy-MM-dd HH:mm:ss")) +
                "&wandID=" + App.Encrypt(szTag) +
                "&buttonID=" + App.Encrypt(szUnit) +
                "&direction=" + App.Encrypt(m_dirn) +
                "&latitude=" + App.Encrypt(location.Latitude.ToString()) +
                "&longitude=" + App.Encrypt(location.Longitude.ToString()) +
                "&geotime=" + App.Encrypt(geotime.ToString("yyyy-MM-dd HH:mm:ss")) +
                "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
                "&rotaid=" + App.Encrypt(rotaidfail);

                App.mp.CallServerFunctionRetry(szFunc, false, HandleClock, HandleClockFail, true, szRetryFunc);
            }
            else
                throw new InvalidOperationException("No location fix");
        }
        catch
        {
            // With no fix, latitude, longitude and geotime are each sent as an encrypted single
            // space. rotaid keeps whatever the location branch set before it failed.
            DateTime current = DateTime.Now;
            string szMessage = "Tag ID: " + message;
            szMessage += "\r\nTime: " + current.ToString("dd/MM/yy HH:mm") + "\r\n";
            SetMessage(szMessage);
            string szFunc = "MultiQRAndLocate?wandtime=" + App.Encrypt(current.ToString("yyyy-MM-dd HH:mm:ss")) +
            "&wandID=" + App.Encrypt(szTag) +
            "&buttonID=" + App.Encrypt(szUnit) +
            "&direction=" + App.Encrypt(m_dirn) +
            "&latitude=" + App.Encrypt(" ") +
            "&longitude=" + App.Encrypt(" ") +
            "&geotime=" + App.Encrypt(" ") +
            "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
            "&rotaid=" + App.Encrypt(rotaid);

            string szRetryFunc = "MultiQRAndLocate?wandtime=" + App.Encrypt(current.ToString("yyyy-MM-dd HH:mm:ss")) +
            "&wandID=" + App.Encrypt(szTag) +
            "&buttonID=" + App.Encrypt(szUnit) +
            "&direction=" + App.Encrypt(m_dirn) +
            "&latitude=" + App.Encrypt(" ") +
            "&longitude=" + App.Encrypt(" ") +
            "&geotime=" + App.Encrypt(" ") +
            "&appid=" + App.Encrypt(App.mp.m_szID + " - " + App.m_szUnique) +
            "&rotaid=" + App.Encrypt(rotaidfail);

            App.mp.CallServerFunctionRetry(szFunc, false, HandleClock, HandleClockFail, true, szRetryFunc);
        }
    }
    public bool HandleClock(string szIn)
    {
        // Any reply beginning "OK", such as "OK:5", counts as success, and the length check keeps
        // replies like "O" out of Substring. Success reloads and resends stored failures, and true
        // is returned whatever the reply.
        if(szIn.Length >= 2 && szIn.Substring(0,2)=="OK")
        {
            AddMessage("Sent successfully\r\n");
            App.mp.LoadFailData();
            App.mp.SendFailData();
        }
        return true;
    }
    public bool HandleClockFail(FailData fd)
    {
        // The failure is added to App.fds and saved. The alert is not awaited, and the message
        // label is replaced by the error.
        App.fds.Add(fd);
        App.mp.SaveFailData();
        DisplayAlert("Send Failure", fd.error, "OK");
        SetMessage(fd.error);
        return true;
    }
    void ClockIn_Tapped(object sender, System.EventArgs e)
    {
        // The direction string passed here is what ends up in the request's direction field.
        Clock("In");
    }

    void ClockOut_Tapped(object sender, System.EventArgs e)
    {
        Clock("Out");
    }
}
