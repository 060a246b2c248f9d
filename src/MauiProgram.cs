/*
 * Builds the MAUI app with App as its application class and nothing else registered.
 */
namespace NFCClock;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        MauiAppBuilder builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        return builder.Build();
    }
}
