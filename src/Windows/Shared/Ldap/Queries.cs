/*
 * Reports whether a domain server can be reached. It opens a domain PrincipalContext for the given
 * name and checks that the context names a connected server.
 */
using System;
using System.DirectoryServices.AccountManagement;
using Shared.Debug;

namespace Windows.Shared.Ldap
{
    public static class Queries
    {
        public static bool IsConnected(string domain)
        {
            try
            {
                Log.Debug("Query if LDAP is connected to domain '" + domain + "'");
                
                using (var ldapConnection = new PrincipalContext(ContextType.Domain, domain))
                {
                    Log.Debug("Connected to '"+ ldapConnection.ConnectedServer + "'");

                    return !String.IsNullOrEmpty(ldapConnection.ConnectedServer);
                }
            }
            catch(Exception error)
            {
                // Any exception from opening the context is logged and yields false instead of
                // propagating.
                Log.Warn("Failed to check for connected server '" + error.Message + "'");
            }
            return false;
        }
    }
}
