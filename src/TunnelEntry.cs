/// <summary>
/// Holds settings from Runtime/Config.json; Program reads only AuthToken and Passcode.
/// </summary>
public class TunnelEntry
{
    public string PcName { get; set; }
    public string AuthToken { get; set; }
    public string Passcode { get; set; }
}
