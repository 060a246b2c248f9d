namespace NFCClock;

public class FailData
{
    public string error = "";
    // The query to resend.
    public string func = "";
}
