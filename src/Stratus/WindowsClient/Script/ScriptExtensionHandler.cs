namespace Stratus.WindowsClient.Script
{
    /// <summary>
    /// A script language that device scripts can be written in.
    /// </summary>
    public abstract class ScriptExtensionHandler
    {
    }
}
