// Stand-in for the Module Manager Service: one connected agent's session. It answers the agent's calls
// from the state the service keeps, computed from the caller's input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Brimeto.Empower.Agent;
using Brimeto.Empower.Common;

namespace Brimeto.Empower.ModuleManagerService
{
    /// <summary>
    /// A SCIO channel held by a module.
    /// </summary>
    internal class ScioPin
    {
        internal int Token;
        internal AgentSession Session;
        internal ScioConfiguration Configuration;
        internal ScioPinType Mode = ScioPinType.HiZ;
        internal bool Level;
        internal bool PpsEnabled;
        internal bool DetectRisingEdge;
        internal bool DetectFallingEdge;
        internal bool MaintainConfigWhenOff;
    }

    /// <summary>
    /// Service side of one agent's session.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    internal class AgentSession : IAgentServiceContract
    {
        private readonly ModuleManagerService Service;

        internal AgentSession(ModuleManagerService service)
        {
            Service = service;
        }

        /// <summary>
        /// Proxy for calling back the agent of this session.
        /// </summary>
        internal IAgentCallbackContract Agent;

        /// <summary>
        /// Runs the change on a claimed module under the service's lock; false when the module is
        /// unknown or not claimed.
        /// </summary>
        private bool WithClaimed(int token, Action<ServiceModule> change)
        {
            lock (Service.Sync)
            {
                ServiceModule module = Service.GetModule(token);
                if (module == null || !module.Claimed)
                {
                    return false;
                }
                change(module);
                return true;
            }
        }

        /// <summary>
        /// Runs the change on a pin the module holds, under the service's lock; false when it holds no
        /// pin by that handle or the change refuses.
        /// </summary>
        private bool WithPin(int token, int acquisitionHandle, Func<ScioPin, bool> change)
        {
            lock (Service.Sync)
            {
                return Service.Pins.TryGetValue(acquisitionHandle, out ScioPin pin) && pin.Token == token && change(pin);
            }
        }

        #region Module

        public ModErrorCode ClaimModule(int moduleToken, string verificationFile)
        {
            lock (Service.Sync)
            {
                ServiceModule module = Service.GetModule(moduleToken);
                if (module == null)
                {
                    return ModErrorCode.InvalidToken;
                }
                if (!File.Exists(verificationFile))
                {
                    return ModErrorCode.FileNotFound;
                }
                if (Path.GetFullPath(verificationFile) != Path.GetFullPath(module.VerificationFile))
                {
                    return ModErrorCode.Unauthorized;
                }
                module.Claimed = true;
                return ModErrorCode.Success;
            }
        }

        public void SetApiLevel(int moduleToken, int level)
        {
            lock (Service.Sync)
            {
                ServiceModule module = Service.GetModule(moduleToken);
                if (module != null)
                {
                    module.ApiLevel = level;
                }
            }
        }

        public int GetApiLevel()
        {
            return ModuleManagerService.ApiLevel;
        }

        public bool GetModuleDetails(int moduleToken, out IModuleStatus moduleDetails)
        {
            ServiceModule module = Service.GetModule(moduleToken);
            moduleDetails = module == null ? null : new ModuleStatusImpl(module.ModuleBayIndex);
            return module != null;
        }

        public bool SetVbusOnSuspend(int moduleToken, bool enable)
        {
            return WithClaimed(moduleToken, module => module.VbusOnSuspend = enable);
        }

        public bool SetAirplaneModeSupport(int moduleToken, bool enable, string radioManagerName)
        {
            return WithClaimed(moduleToken, module =>
            {
                module.AirplaneModeSupport = enable;
                module.RadioManagerName = radioManagerName;
            });
        }

        public bool NotifyAgentEnable(int moduleToken, bool enable)
        {
            return WithClaimed(moduleToken, module => module.AgentEnabled = enable);
        }

        public bool NotifyUnrecoverableError(int moduleToken, ModuleStatus.ErrorCode errorCode, string errorMessage)
        {
            return WithClaimed(moduleToken, module =>
            {
                module.LastErrorCode = errorCode;
                module.LastErrorMessage = errorMessage;
            });
        }

        public int SetProperties(int moduleToken, Dictionary<string, string> keyValuePairs)
        {
            int result = 0;
            WithClaimed(moduleToken, module =>
            {
                result = (keyValuePairs == null || keyValuePairs.Count == 0) ? 2 : 1;
                foreach (KeyValuePair<string, string> pair in keyValuePairs ?? new Dictionary<string, string>())
                {
                    module.Properties[pair.Key] = pair.Value;
                }
            });
            return result;
        }

        public bool ClearProperties(int moduleToken)
        {
            return WithClaimed(moduleToken, module => module.Properties.Clear());
        }

        public void Release(int moduleToken)
        {
            ServiceModule module = Service.GetModule(moduleToken);
            if (module != null)
            {
                module.Claimed = false;
                Service.ChangeState(module, ModuleStatus.DetailedState.PoweredOff);
            }
        }

        #endregion

        #region Scio

        public bool ScioGetScenarioInfo(int moduleToken, int channel, out List<ScioConfiguration> scenarioConfigurations)
        {
            scenarioConfigurations = Service.SupportedConfigurations.Where(config => config.Channel == channel).ToList();
            return scenarioConfigurations.Count > 0;
        }

        public int ScioAcquireChannel(int moduleToken, ScioConfiguration desiredConfiguration)
        {
            ScioPin pin = new ScioPin { Token = moduleToken, Session = this, Configuration = desiredConfiguration };
            int handle;
            lock (Service.Sync)
            {
                bool supported = Service.SupportedConfigurations.Any(config => config.Channel == desiredConfiguration.Channel
                    && config.ScenarioName == desiredConfiguration.ScenarioName
                    && config.HostRole == desiredConfiguration.HostRole && config.HostPinType == desiredConfiguration.HostPinType
                    && config.ModuleRole == desiredConfiguration.ModuleRole && config.ModulePinType == desiredConfiguration.ModulePinType);
                if (!supported || Service.Pins.Values.Any(held => held.Configuration.Channel == desiredConfiguration.Channel))
                {
                    return ScioAcquisitionFailure;
                }
                handle = Service.NextHandle++;
                Service.Pins[handle] = pin;
            }
            Service.Notify(this, agent => agent.ScioConfigurationRegistered(moduleToken, desiredConfiguration));
            return handle;
        }

        /// <summary>
        /// Handle returned when no channel is acquired.
        /// </summary>
        private const int ScioAcquisitionFailure = -1;

        public bool ScioSetInput(int moduleToken, int acquisitionHandle, string interruptEvent, bool detectRisingEdge, bool detectFallingEdge, bool pullUp)
        {
            return WithPin(moduleToken, acquisitionHandle, pin =>
            {
                pin.Mode = ScioPinType.Input;
                pin.DetectRisingEdge = detectRisingEdge;
                pin.DetectFallingEdge = detectFallingEdge;
                return true;
            });
        }

        public bool ScioSetOutput(int moduleToken, int acquisitionHandle, bool initialState)
        {
            return WithPin(moduleToken, acquisitionHandle, pin =>
            {
                pin.Mode = ScioPinType.Output;
                pin.Level = initialState;
                return true;
            });
        }

        public bool ScioSetTriStated(int moduleToken, int acquisitionHandle)
        {
            return WithPin(moduleToken, acquisitionHandle, pin =>
            {
                pin.Mode = ScioPinType.HiZ;
                return true;
            });
        }

        public bool ScioSetPpsEnable(int moduleToken, int acquisitionHandle, bool enable)
        {
            return WithPin(moduleToken, acquisitionHandle, pin =>
            {
                if (pin.Mode != ScioPinType.Output)
                {
                    return false;
                }
                pin.PpsEnabled = enable;
                return true;
            });
        }

        public bool ScioSetOutputLevel(int moduleToken, int acquisitionHandle, bool high)
        {
            return WithPin(moduleToken, acquisitionHandle, pin =>
            {
                if (pin.Mode != ScioPinType.Output)
                {
                    return false;
                }
                pin.Level = high;
                return true;
            });
        }

        public bool ScioGetLevel(int moduleToken, int acquisitionHandle, out bool high)
        {
            bool level = false;
            bool held = WithPin(moduleToken, acquisitionHandle, pin =>
            {
                level = pin.Level;
                return true;
            });
            high = level;
            return held;
        }

        public bool ScioMaintainConfigWhenOff(int moduleToken, int acquisitionHandle, bool maintain)
        {
            return WithPin(moduleToken, acquisitionHandle, pin =>
            {
                pin.MaintainConfigWhenOff = maintain;
                return true;
            });
        }

        public void ScioReleaseChannel(int moduleToken, int acquisitionHandle)
        {
            ScioPin released = null;
            WithPin(moduleToken, acquisitionHandle, pin =>
            {
                released = pin;
                return Service.Pins.Remove(acquisitionHandle);
            });
            if (released != null)
            {
                Service.Notify(this, agent => agent.ScioConfigurationDeregistered(moduleToken, released.Configuration));
            }
        }

        #endregion
    }
}
