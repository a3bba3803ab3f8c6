/*
 * Keeps a thread-safe map from Windows session ids to the user signed in to each session. Add
 * fills the map by asking the Terminal Services API for the session's user and domain names, and
 * Remove empties it. Get only reads the map and never queries the system, so a session shows up
 * there only after Add has seen it with a user name.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Shared.Debug;

namespace Windows.Shared.UserSessionInfo
{
    /// <summary>
    /// The users of the Windows sessions seen so far, by session id.
    /// </summary>
    public static class Session
    {
        private const int WtsUserName = 5;
        private const int WtsDomainName = 7;
        private static readonly ConcurrentDictionary<int, WindowsUser> Users = new ConcurrentDictionary<int, WindowsUser>();

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        public static WindowsUser Get(int sessionId)
        {
            return Users.TryGetValue(sessionId, out var user) ? user : null;
        }

        /// <summary>
        /// Gives null when the session has no user name.
        /// </summary>
        public static WindowsUser Add(int sessionId)
        {
            var name = QuerySessionString(sessionId, WtsUserName);
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            var user = new WindowsUser(name, QuerySessionString(sessionId, WtsDomainName));
            // The indexer overwrites any earlier user stored for the same id, so calling Add again
            // for a reused session id replaces the stale entry.
            Users[sessionId] = user;
            return user;
        }

        public static void Remove(int sessionId)
        {
            Users.TryRemove(sessionId, out _);
        }

        private static string QuerySessionString(int sessionId, int infoClass)
        {
            try
            {
                // A zero server handle means the local machine. On failure the buffer is not read
                // and null is returned, which Add treats as no user.
                if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out var buffer, out _))
                {
                    return null;
                }

                var value = Marshal.PtrToStringUni(buffer);
                // The string is copied into managed memory before the native buffer is freed.
                WTSFreeMemory(buffer);
                return value;
            }
            catch (Exception e)
            {
                Log.Warn($"Querying session '{sessionId}' failed: {e.Message}");
                return null;
            }
        }
    }
}
