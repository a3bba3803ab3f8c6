/*
 * Pipe names and a keychain target prefix shared by the client and its services.
 */
namespace Windows.Shared.Resources
{
    static class ServiceConstants
    {
        public const string ServiceKeychainTargetPrefix = "EvsaTixService:";
        public const string PipeServiceName = "evsatix.headless.service";
        public const string PlapPipeServiceName = "evsatix.plap.service";
        /// <summary>
        /// GetUiPipeName fills {0} with the pipe argument or "global", giving for example
        /// "evsatix.ui.global".
        /// </summary>
        public const string UiPipeServiceNameFormat = "evsatix.ui.{0}";
        public const string UiPlapPipeServiceName = "evsatix.plap.ui";
        public const string VpnPipeName = "evsatixdriver";

        public const string UpdateServicePipeName = "evsatix.updater.service";
        public const string UpdateServiceUiPipeName = "evsatix.updater.ui";
    }
}
