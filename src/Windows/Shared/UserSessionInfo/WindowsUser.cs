/*
 * Holds a Windows account's name and domain as read from a session. CreateUserString joins the two
 * with a backslash, so a null domain gives just "\name".
 */
namespace Windows.Shared.UserSessionInfo
{
    public class WindowsUser
    {
        public WindowsUser(string name, string domain)
        {
            Name = name;
            Domain = domain;
        }

        public string Name { get; }
        public string Domain { get; }

        /// <summary>
        /// For example "CORP" and "alice" give "CORP\alice".
        /// </summary>
        public static string CreateUserString(string username, string domain)
        {
            return domain + @"\" + username;
        }
    }
}
