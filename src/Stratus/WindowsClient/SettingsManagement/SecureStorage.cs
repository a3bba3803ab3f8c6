/*
 * Stores, reads and removes secrets by passing each call on to the given keychain, whose prefix
 * decides where they are kept.
 */
using Shared.Client.App.Interfaces;
using Shared.Cryptography;

namespace Stratus.WindowsClient.SettingsManagement
{
    /// <summary>
    /// Keeps secrets in the keychain, under its prefix.
    /// </summary>
    public class SecureStorage : ISecureStorage
    {
        private readonly Keychain _keychain;

        public SecureStorage(CertificateManager certificateManager, Keychain keychain)
        {
            _keychain = keychain;
        }

        public void Store(string key, string secret) => _keychain.Set(key, secret);

        public string Read(string key) => _keychain.Get(key);

        public void Remove(string key) => _keychain.Remove(key);
    }
}
