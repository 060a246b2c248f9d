// Stand-in for CommunityToolkit.Maui's Popup, which the registry here does not serve: the popup is
// shown as a modal page that holds it, and Close takes that page away.
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui.Views;

public class Popup : ContentView
{
    public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;

    public void Close()
    {
        if (Parent is Page host)
            host.Navigation.PopModalAsync();
    }
}

public static class PopupExtensions
{
    public static Task ShowPopupAsync(this Page page, Popup popup)
    {
        return page.Navigation.PushModalAsync(new ContentPage { Content = popup });
    }
}
