/*
 * Receives PLAP login and logout calls and exposes the current user and session state.
 */
namespace Stratus.WindowsClient.Plap.RpcService.Interfaces
{
    public interface IPlapSessionConsumer
    {
        string PlapUser { get; }

        bool UserPlapSessionIsActive { get; }

        void LoggedInPlapUser(string username, string domain);

        void LoggedOutPlapUser();
    }
}
