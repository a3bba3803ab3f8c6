// Replaces the maker's shared library: plain stand-ins for the certificate store, the keychain,
// FIDO2 over USB, device claims and the proxy VPN device and driver. They hold what they are given
// and do nothing else; the keychain keeps its secrets in memory.
using System.Collections.Concurrent;

namespace Shared.Cryptography
{
    public class CertificateManager
    {
        public CertificateManager(string storeName)
        {
        }
    }

    /// <summary>
    /// Secrets are keyed by the prefix, so keychains with other prefixes do not see each other's.
    /// </summary>
    public class Keychain
    {
        private static readonly ConcurrentDictionary<string, string> Secrets = new ConcurrentDictionary<string, string>();
        private readonly string _prefix;

        public Keychain(string prefix)
        {
            _prefix = prefix;
        }

        public void Set(string name, string secret) => Secrets[_prefix + name] = secret;

        public string Get(string name) => Secrets.TryGetValue(_prefix + name, out var secret) ? secret : null;

        public void Remove(string name) => Secrets.TryRemove(_prefix + name, out _);
    }
}

namespace Shared.FIDO2
{
    public class FIDO2OverUSBCommunication
    {
    }
}

namespace Shared.Client.DeviceClaims.Implementations
{
    public class OnDemandClaimProvider
    {
    }
}

namespace Shared.Proxy
{
    public interface IProxyAutoConfig
    {
    }

    public class ProxyVpnDevice
    {
        public ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig, string server, ushort proxyPort, ushort pacPort, int connectionAttempts)
        {
        }
    }

    public class ProxyVpnDriver
    {
        public ProxyVpnDriver(ProxyVpnDevice device)
        {
        }
    }
}
