/*
 * Fixed application names: ID, executable and registry names, credential and certificate store
 * keys, and the updater service's names. Both client hosts use Id to choose the log folder.
 */
namespace Windows.Shared.Resources
{
    static class ApplicationConstants
    {
        public const string Id = @"EvsaTix";
        public const string Executable = @"EvsaTix SDP";
        public const string RegKeyId = "EvsaTix Lite";
        public const string CredentialKeyId = "EvsaTix";
        public const string RegistryName = @"Software\\Eldemex\\EvsaTix Lite";
        public const string CertificateStoreName = "EvsaTix";

        public const string UpdaterServiceName = "EvsatixUpdateService";
        public const string UpdaterServiceDisplayName = "EvsaTix SDP Update Service";

    }
}
