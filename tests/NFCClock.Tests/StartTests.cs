/*
 * Checks what a phone shows at start from the saved Preferences alone. With nothing saved, the
 * import page is pushed over home; saved settings fill in home's name, colours, image, text and
 * unit.
 */
using Microsoft.Maui.Controls;
using NFCClock.Views;
using Xunit;

namespace NFCClock.Tests;

public class StartTests
{
    [Fact]
    public void WithNothingSaved_HomeIsCoveredByTheImportPage()
    {
        Phone phone = TestPhone.Start(new Dictionary<string, string>());

        Assert.IsType<import>(phone.Top());
        Assert.IsType<home>(phone.m_window.Page.Navigation.NavigationStack[0]);
    }

    [Fact]
    public void SavedSettingsBrandHome()
    {
        Phone phone = TestPhone.Start(new Dictionary<string, string>
        {
            ["Server"] = "http://127.0.0.1:1/", ["Name"] = "Harbour Cleaning Ltd", ["Colour"] = "#FFD54F", ["InColour"] = "#2E7D32",
            ["FrontImage"] = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGNgYGAAAAAEAAH2FzhVAAAAAElFTkSuQmCC",
            ["FrontText"] = "Hold the phone to the tag", ["Unit"] = "42"
        });

        Assert.IsType<home>(phone.Top());
        Assert.Equal("Harbour Cleaning Ltd", phone.Find<Label>("lblCompany").Text);
        Assert.Equal("#2E7D32", phone.Find<Button>("btnClockIn").BackgroundColor.ToHex());
        // Text colours are not among the saved settings; the test expects white text on InColour
        // and black text on Colour.
        Assert.Equal("#FFFFFF", phone.Find<Button>("btnClockIn").TextColor.ToHex());
        Assert.Equal("#FFD54F", phone.Find<Button>("btnClockOut").BackgroundColor.ToHex());
        Assert.Equal("#000000", phone.Find<Button>("btnClockOut").TextColor.ToHex());
        Assert.True(phone.Find<Image>("img").IsVisible);
        Assert.Equal("Hold the phone to the tag", phone.Find<Label>("lblText").Text);
        Assert.Equal("42", phone.Find<Entry>("tbUnit").Text);
        Assert.True(phone.Find<Label>("staffID").IsVisible);

        // This phone has FrontBack set and no FrontImage or FrontText, and the image, staffID, Pad
        // and lblText are all expected hidden.
        phone = TestPhone.Start(new Dictionary<string, string> { ["Server"] = "http://127.0.0.1:1/", ["Colour"] = "#FFD54F", ["FrontBack"] = "1" });

        // Find still reaches these hidden controls because Elements yields an element before
        // skipping the children of a hidden one.
        Assert.False(phone.Find<Image>("img").IsVisible);
        Assert.False(phone.Find<Label>("staffID").IsVisible);
        Assert.False(phone.Find<StackLayout>("Pad").IsVisible);
        Assert.False(phone.Find<Label>("lblText").IsVisible);
    }
}
