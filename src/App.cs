/*
 * Holds the state that other classes reach statically: the MainProgram, the list of failed sends
 * and the phone's unique ID. It opens one window with home inside a navigation page and AES-CBC
 * encrypts values for server queries.
 */
using System.Security.Cryptography;
using System.Text;
using NFCClock.Views;

namespace NFCClock;

public class App : Application
{
    // The clocking server holds the same key and IV to decrypt each value.
    const string m_szKey = "NFCClock-Clocking-Key-2024-v1.00";
    const string m_szIV = "NFCClock-IV-0001";

    public static MainProgram mp;
    public static List<FailData> fds = new List<FailData>();
    public static string m_szUnique = "";

    public App()
    {
        mp = new MainProgram();
    }

    protected override Window CreateWindow(IActivationState activationState)
    {
        return new Window(new NavigationPage(new home()));
    }

    public static string Encrypt(string szIn)
    {
        using Aes aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes(m_szKey);
        byte[] bytes = aes.EncryptCbc(Encoding.UTF8.GetBytes(szIn), Encoding.UTF8.GetBytes(m_szIV));
        // Base64 output can contain '+', '/' and '=', so it is escaped to survive as a
        // query-string value; with a fixed IV, equal inputs give equal output.
        return Uri.EscapeDataString(Convert.ToBase64String(bytes));
    }
}
