namespace Stratus.WindowsClient.Script
{
    /// <summary>
    /// PowerShell scripts.
    /// </summary>
    public class PowerShellScriptExtension : ScriptExtensionHandler
    {
    }
}
