/*
 * Builds a UserLoginContext for a given WindowsUser.
 */
using Windows.Shared.UserSessionInfo;

namespace Stratus.WindowsClient.Plap.Login.Interfaces
{
    public interface IUserLoginContextFactory
    {
        UserLoginContext Create(WindowsUser user);
    }
}
