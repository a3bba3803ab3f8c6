using System.ServiceProcess;
using Shared.Service.Interfaces;

namespace Windows.Shared.Service
{
    /// <summary>
    /// Runs a system service under the service control manager, with session change events on.
    /// </summary>
    public class WindowsService : ServiceBase
    {
        private readonly ISystemService _systemService;

        public WindowsService(ISystemService systemService)
        {
            _systemService = systemService;
            CanHandleSessionChangeEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            _systemService.Start();
        }

        protected override void OnStop()
        {
            _systemService.Stop();
        }
    }
}
