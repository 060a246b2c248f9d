// Stand-in for the Plugin.NFC package, which the registry here does not serve. It is also the
// phone's NFC reader: Present hands it a tag, which reaches OnMessageReceived only while listening.
namespace Plugin.NFC;

public delegate void NdefMessageReceivedEventHandler(ITagInfo tagInfo);

public interface ITagInfo
{
    NFCNdefRecord[] Records { get; }
}

public class NFCNdefRecord
{
    public string Message { get; set; }
}

public class TagInfo : ITagInfo
{
    public NFCNdefRecord[] Records { get; set; } = [];
}

public class NFCReader
{
    bool m_bListening;

    public bool IsAvailable { get; set; } = true;
    public bool IsEnabled { get; set; } = true;

    public event NdefMessageReceivedEventHandler OnMessageReceived;

    public void StartListening()
    {
        m_bListening = true;
    }

    public void StopListening()
    {
        m_bListening = false;
    }

    public void Present(ITagInfo tagInfo)
    {
        if (m_bListening && IsEnabled)
            OnMessageReceived?.Invoke(tagInfo);
    }
}

public static class CrossNFC
{
    public static NFCReader Current { get; } = new NFCReader();
}
