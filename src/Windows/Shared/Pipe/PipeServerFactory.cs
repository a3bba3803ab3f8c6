/*
 * Builds pipe servers for a fixed pipe name. Create turns the stored access rules into a security
 * descriptor and creates the native pipe handle with it through NativeNamedPipeServer. It wraps
 * that handle in a NamedPipeServerStream and a PipeServer, and starts the server unless asked not
 * to. Each call makes a new pipe handle and a new server.
 */
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using CSNamedPipeServer;
using Microsoft.Win32.SafeHandles;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Windows.Shared.Pipe
{
    internal class PipeServerFactory : IServiceServerCommunicationFactory
    {
        private readonly string _pipeName;
        private readonly List<PipeAccessRule> _accessRules;
        private readonly string _allowedUser;
        private readonly string _debugName;

        /// <summary>
        /// Each get returns a new rule object that gives builtin Administrators full control of the
        /// pipe.
        /// </summary>
        public static PipeAccessRule AdminAccessRule
        {
            get => new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow);
        }

        /// <summary>
        /// Users of an interactive logon may read and write, and get no other pipe rights.
        /// </summary>
        public static PipeAccessRule UserAccessRule
        {
            get => new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
                PipeAccessRights.ReadWrite,
                AccessControlType.Allow);
        }

        public PipeServerFactory(string pipeName, PipeAccessRule accessRule,
            string debugName = "pipeServer", string allowedUser = null) : this(pipeName, new List<PipeAccessRule> { accessRule }, debugName, allowedUser)
        {
        }

        public PipeServerFactory(string pipeName, List<PipeAccessRule> accessRules,
            string debugName = "pipeServer", string allowedUser = null)
        {
            _pipeName = pipeName;
            _accessRules = accessRules;
            _allowedUser = allowedUser;
            _debugName = debugName;
        }

        public ICommunicationServer Create(bool start = true)
        {
            PipeSecurity pipeSecurity = new PipeSecurity();
            foreach (PipeAccessRule accessRule in _accessRules)
            {
                pipeSecurity.AddAccessRule(accessRule);
            }

            SafePipeHandle pipeHandle = NativeNamedPipeServer.CreateNamedPipeServer(_pipeName,
                pipeSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access));
            NamedPipeServerStream serverStream =
                new NamedPipeServerStream(PipeDirection.InOut, true, false, pipeHandle);

            PipeServer pipeServer = new PipeServer(serverStream, _debugName, _allowedUser);

            Log.Debug($"Creating PipeServer with name '{_pipeName}'");

            if (start)
            {
                pipeServer.Start();
            }

            return pipeServer;
        }
    }
}
