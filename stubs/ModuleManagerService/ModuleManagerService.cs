// Stand-in for the Module Manager Service, which owns the module bays, powers modules on and off and
// drives the ECU's SCIO pins; it cannot be had here. It accepts agents at the service's named-pipe
// address, one session each, answers their calls from the state it keeps, lets its starter read that
// state, and stands in for the hardware's events through methods its starter calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Brimeto.Empower.Agent;
using Brimeto.Empower.Common;

namespace Brimeto.Empower.ModuleManagerService
{
    /// <summary>
    /// A module known to the service, with what its agent has told the service.
    /// </summary>
    public class ServiceModule
    {
        public ServiceModule(int token, uint moduleBayIndex, string verificationFile)
        {
            Token = token;
            ModuleBayIndex = moduleBayIndex;
            VerificationFile = verificationFile;
        }

        public int Token { get; }
        public uint ModuleBayIndex { get; }
        public string VerificationFile { get; }
        public ModuleStatus.DetailedState State { get; internal set; } = ModuleStatus.DetailedState.PoweredOn;
        public bool Claimed { get; internal set; }
        public int ApiLevel { get; internal set; }
        public bool VbusOnSuspend { get; internal set; }
        public bool AirplaneModeSupport { get; internal set; }
        public string RadioManagerName { get; internal set; }
        public bool AgentEnabled { get; internal set; }
        public ModuleStatus.ErrorCode? LastErrorCode { get; internal set; }
        public string LastErrorMessage { get; internal set; }
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Module Manager Service stand-in.
    /// </summary>
    public class ModuleManagerService : IDisposable
    {
        /// <summary>
        /// Address the agents connect to.
        /// </summary>
        public const string Address = "net.pipe://localhost/brimeto/modman/agent";

        /// <summary>
        /// API level this service reports through GetApiLevel.
        /// </summary>
        public const int ApiLevel = 2;

        internal readonly object Sync = new object();
        internal readonly List<ScioConfiguration> SupportedConfigurations;
        internal readonly Dictionary<int, ScioPin> Pins = new Dictionary<int, ScioPin>();
        internal int NextHandle;
        private readonly Dictionary<int, ServiceModule> Modules;
        private readonly List<AgentSession> Sessions = new List<AgentSession>();
        private ICommunicationObject Acceptor;
        private bool Running;

        /// <summary>
        /// Service owning the given modules, on an ECU supporting the given SCIO configurations.
        /// </summary>
        public ModuleManagerService(IEnumerable<ServiceModule> modules, IEnumerable<ScioConfiguration> supportedConfigurations)
        {
            Modules = modules.ToDictionary(module => module.Token);
            SupportedConfigurations = supportedConfigurations.ToList();
        }

        /// <summary>
        /// The module with the given token, as the service keeps it; null when unknown.
        /// </summary>
        public ServiceModule GetModule(int token)
        {
            Modules.TryGetValue(token, out ServiceModule module);
            return module;
        }

        #region Start and stop

        /// <summary>
        /// Starts accepting agents at the service address.
        /// </summary>
        public void Start()
        {
            lock (Sync)
            {
                Running = true;
            }
            Accept();
        }

        /// <summary>
        /// Stops accepting agents and ends every session.
        /// </summary>
        public void Stop()
        {
            List<ICommunicationObject> channels;
            lock (Sync)
            {
                Running = false;
                channels = Sessions.Select(session => (ICommunicationObject)session.Agent).ToList();
                if (Acceptor != null)
                {
                    channels.Add(Acceptor);
                }
                Sessions.Clear();
                Acceptor = null;
            }
            channels.ForEach(channel => channel.Abort());
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Waits at the address for the next agent; once one connects, its session joins the others.
        /// </summary>
        private void Accept()
        {
            AgentSession session = new AgentSession(this);
            NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None) { AcceptCallers = true };
            session.Agent = new DuplexChannelFactory<IAgentCallbackContract>(new InstanceContext(session), binding, new EndpointAddress(Address)).CreateChannel();
            ICommunicationObject channel = (ICommunicationObject)session.Agent;
            lock (Sync)
            {
                if (!Running)
                {
                    return;
                }
                Acceptor = channel;
            }
            channel.Closed += (sender, args) => Drop(session);
            channel.Faulted += (sender, args) => Drop(session);
            channel.BeginOpen(result =>
            {
                try
                {
                    channel.EndOpen(result);
                }
                catch (Exception)
                {
                    return;
                }
                lock (Sync)
                {
                    if (!Running)
                    {
                        channel.Abort();
                        return;
                    }
                    Sessions.Add(session);
                }
                Accept();
            }, null);
        }

        private void Drop(AgentSession session)
        {
            lock (Sync)
            {
                Sessions.Remove(session);
            }
            ((ICommunicationObject)session.Agent).Abort();
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// Calls every connected agent; a session that fails the call is dropped.
        /// </summary>
        internal void Broadcast(Action<IAgentCallbackContract> call)
        {
            List<AgentSession> sessions;
            lock (Sync)
            {
                sessions = Sessions.ToList();
            }
            sessions.ForEach(session => Notify(session, call));
        }

        /// <summary>
        /// Calls one agent; the session is dropped when the call fails.
        /// </summary>
        internal void Notify(AgentSession session, Action<IAgentCallbackContract> call)
        {
            try
            {
                call(session.Agent);
            }
            catch (Exception)
            {
                Drop(session);
            }
        }

        /// <summary>
        /// Moves the module's bay to the given state, sending StateChanging and StateChanged.
        /// </summary>
        internal void ChangeState(ServiceModule module, ModuleStatus.DetailedState state)
        {
            ModuleStatus.DetailedState previous = module.State;
            Broadcast(agent => agent.StateChanging(module.Token, previous, state));
            module.State = state;
            Broadcast(agent => agent.StateChanged(module.Token, previous, state));
        }

        #endregion

        #region Hardware events

        /// <summary>
        /// The module's power hook switch is released: the module is about to be powered off.
        /// </summary>
        public void ReleasePowerHookSwitch(int token)
        {
            Broadcast(agent => agent.PrePowerOff(token));
        }

        /// <summary>
        /// The module's bay is powered on.
        /// </summary>
        public void PowerOn(int token)
        {
            ChangeState(Modules[token], ModuleStatus.DetailedState.PoweredOn);
            Broadcast(agent => agent.PostPowerOn(token));
        }

        /// <summary>
        /// The module is pulled out of its bay.
        /// </summary>
        public void DetachModule(int token)
        {
            Broadcast(agent => agent.ModuleDetached(token));
        }

        /// <summary>
        /// The host drives the level of a SCIO channel that no module drives; modules whose pin on that
        /// channel is in input mode and detects that edge are told.
        /// </summary>
        public void DriveHostLevel(int channel, bool level)
        {
            List<ScioPin> interrupted = new List<ScioPin>();
            lock (Sync)
            {
                foreach (ScioPin pin in Pins.Values.Where(pin => pin.Configuration.Channel == channel && pin.Mode != ScioPinType.Output))
                {
                    bool edge = level ? (!pin.Level && pin.DetectRisingEdge) : (pin.Level && pin.DetectFallingEdge);
                    pin.Level = level;
                    if (pin.Mode == ScioPinType.Input && edge)
                    {
                        interrupted.Add(pin);
                    }
                }
            }
            interrupted.ForEach(pin => Notify(pin.Session, agent => agent.ScioStateChanged(pin.Token, channel, level)));
        }

        #endregion
    }
}
