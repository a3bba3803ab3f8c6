namespace Stratus.WindowsClient.Script
{
    /// <summary>
    /// VBScript scripts.
    /// </summary>
    public class VbScriptExtension : ScriptExtensionHandler
    {
    }
}
