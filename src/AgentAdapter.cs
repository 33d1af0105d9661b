using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Brimeto.Empower.Common;


namespace Brimeto.Empower.Agent
{
    /// <summary>
    /// AgentAdapter class.
    /// Provides an implementation of the Module Manager Agent Contract Interface for a module.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class AgentAdapter : IModManAgentCallbackContract, IDisposable
    {
        /// <summary>
        /// Level this adapter reports to the service through SetApiLevel during ClaimModule.
        /// </summary>
        public const int AgentAdapterApiLevel = 1;

        /// <summary>
        /// RemoteAgentAdapterApiLevel property.
        /// Provides an indication of the API level that the remote Module Manager Service supports.
        /// </summary>
        public int RemoteAgentAdapterApiLevel { get; private set; }

        /// <summary>
        /// AgentAdapter class constructor.
        /// </summary>
        /// <param name="moduleToken">integer representing the module token this agent adapter is associated with</param>
        public AgentAdapter(int moduleToken)
        {
            ModuleToken = moduleToken;
            // Connect swallows its own failures, so a failed connection still yields an instance,
            // but with no proxy; every later call then throws "Module Agent already disposed"
            // instead of reporting the service as unavailable.
            Connect();
        }

        /// <summary>
        /// ClaimModule method.
        /// This method should be called by the module attach to the ModuleManager and obtain ownership of the module.
        /// </summary>
        /// <param name="verificationString">string provided by the module manager for verifying the successful attachment of the module.</param>
        /// <returns>ModErrorCode.Success on success, otherwise error code</returns>
        public ModErrorCode ClaimModule(string verificationString)
        {
            // This initial value is always replaced by the service result before it is returned.
            ModErrorCode claimResult = ModErrorCode.Success;

            if (ModManAgent == null)
            {
                throw new ModuleManagerException("Module Agent already disposed");
            }
            try
            {
                claimResult = ModManAgent.ClaimModule(ModuleToken, verificationString);
            }
            catch (Exception)
            {
                // Any failure closes the proxy and sets it to null, and nothing reconnects. After
                // this, every method on this instance throws "already disposed", so the caller
                // must create a new AgentAdapter to talk to the service again.
                CleanupChannels();
                throw new ModuleManagerException("Module Manager Service is unavailable");
            }

            // API levels are exchanged only after the claim call has returned, whatever
            // claimResult it gave. Only ActionNotSupportedException is caught here; any other
            // exception reaches the caller unchanged and leaves the proxy in place.
            try
            {
                ModManAgent.SetApiLevel(ModuleToken, AgentAdapterApiLevel);
                // Against a service without these operations, this property keeps the int default
                // of 0.
                RemoteAgentAdapterApiLevel = ModManAgent.GetApiLevel();
            }
            catch (ActionNotSupportedException)
            {
                // Service does not support ApiLevel, its DEFAULT is 0
            }

            return claimResult;
        }

        /// <summary>
        /// Release method.
        /// This method should be called by the module when the power hook switch is released and the module is about to be powered off.
        /// </summary>
        public void Release()
        {
            if (ModManAgent == null)
            {
                throw new ModuleManagerException("Module Agent already disposed");
            }
            try
            {
                ModManAgent.Release(ModuleToken);
            }
            catch (Exception)
            {
                CleanupChannels();
                throw new ModuleManagerException("Module Manager Service is unavailable");
            }
        }

        /// <summary>
        /// SetVbusOnSuspend method
        /// Allows the module to restore/suspend the Vbus power for the standalone EMPOWER V firmware, while the OS acts as a client.
        /// </summary>
        /// <param name="enable">boolean true for forcing Vbus off, false to let Vbus be controlled by the OS</param>
        public void SetVbusOnSuspend(bool enable)
        {
            if (ModManAgent == null)
            {
                throw new ModuleManagerException("Module Agent already disposed");
            }
            try
            {
                ModManAgent.SetVbusOnSuspend(ModuleToken, enable);
            }
            catch (Exception)
            {
                CleanupChannels();
                throw new ModuleManagerException("Module Manager Service is unavailable");
            }
        }

        /// <summary>
        /// SetAirplaneModeSupport method
        /// Allows the module to enable Airplane Mode support for a radio that controls Airplane Mode.
        /// </summary>
        /// <param name="enable">boolean true to enable Airplane Mode support</param>
        /// <param name="radioManagerName">string with the friendly name of the module handling Airplane Mode support</param>
        public void SetAirplaneModeSupport(bool enable, string radioManagerName)
        {
            if (ModManAgent == null)
            {
                throw new ModuleManagerException("Module Agent already disposed");
            }
            try
            {
                ModManAgent.SetAirplaneModeSupport(ModuleToken, enable, radioManagerName);
            }
            catch (Exception)
            {
                CleanupChannels();
                throw new ModuleManagerException("Module Manager Service is unavailable");
            }
        }

        /// <summary>
        /// GetModuleStatus method
        /// Provides access to the module status.
        /// </summary>
        /// <param name="moduleStatus">handle to ModuleStatus object</param>
        /// <returns>true if the module manager service is available and successful in getting the module status, false otherwise</returns>
        public bool GetModuleStatus(out IModuleStatus moduleStatus)
        {
            bool success = false;

            // The out parameter is set before the disposed check, so a caller reusing a variable
            // never keeps an older status. If the service call fails, the method throws instead of
            // returning.
            moduleStatus = null;

            if (ModManAgent == null)
            {
                throw new ModuleManagerException("Module Agent already disposed");
            }
            try
            {
                success = ModManAgent.GetModuleDetails(ModuleToken, out moduleStatus);
            }
            catch (Exception)
            {
                CleanupChannels();
                throw new ModuleManagerException("Module Manager Service is unavailable");
            }

            return success;
        }

        /// <summary>
        /// GetModuleBayIndex method
        /// Provides the module manager to use to obtain the module bay index of a given module.
        /// </summary>
        /// <param name="moduleBayIndex">unsigned integer representing the module bay index this agent adapter is associated with</param>
        /// <returns>true if the module manager service is available and successful in getting the module bay index, false otherwise</returns>
        public bool GetModuleBayIndex(out uint moduleBayIndex)
        {
            bool success = false;

            moduleBayIndex = 0;
            if (ModManAgent == null)
            {
                throw new ModuleManagerException("Module Agent already disposed");
            }
            try
            {
                // Get module bay index from module id
                IModuleStatus moduleStatus;
                success = ModManAgent.GetModuleDetails(ModuleToken, out moduleStatus);
                // The service returns false with a null status for a module it does not know; the
                // bay index then stays 0.
                if (moduleStatus != null)
                {
                    moduleBayIndex = moduleStatus.ModuleBayIndex;
                }
            }
            catch (Exception)
            {
                CleanupChannels();
                throw new ModuleManagerException("Module Manager Service is unavailable");
            }

            return success;
        }

        /// <summary>
        /// NotifyAgentEnable method.
        /// Use to Enable the communications with the agent in case it has been disabled.
        /// May raise the ModuleManagerException.
        /// </summary>
        /// <param name="enable">Boolean indicating desired enable state</param>
        public void NotifyAgentEnable(bool enable)
        {
            if (ModManAgent == null)
            {
                throw new ModuleManagerException("Module Agent already disposed");
            }

            try
            {
                if (!ModManAgent.NotifyAgentEnable(ModuleToken, enable))
                {
                    throw new ModuleManagerException("Module must be claimed before this method is accessible");
                }
            }
            catch (ModuleManagerException)
            {
                throw;
            }
            catch (Exception)
            {
                CleanupChannels();
                throw new ModuleManagerException("Module Manager Service is unavailable");
            }
        }

        /// <summary>
        /// NotifyUnrecoverableError method
        /// Allows the module to report unrecoverable errors in the module operation to the module manager.
        /// </summary>
        /// <param name="errorCode">ModuleStatus.ErrorCode with the applicable unrecoverable error</param>
        /// <param name="errorMessage">string with optional error message / additional context for use by the module manager</param>
        public void NotifyUnrecoverableError(ModuleStatus.ErrorCode errorCode, string errorMessage)
        {
            if (ModManAgent == null)
            {
                throw new ModuleManagerException("Module Agent already disposed");
            }
            try
            {
                if (!ModManAgent.NotifyUnrecoverableError(ModuleToken, errorCode, errorMessage))
                {
                    throw new ModuleManagerException("Module must be claimed before this method is accessible");
                }
            }
            catch (ModuleManagerException)
            {
                throw;
            }
            catch (Exception)
            {
                CleanupChannels();
                throw new ModuleManagerException("Module Manager Service is unavailable");
            }
        }

        /// <summary>
        /// SetProperties method.
        /// Used (along with ClearProperties) to optionally provide any high level properties 
        /// to be displayed in the ModuleManager app, this is limited to the main properties shown in the front page.
        /// May raise the ModuleManagerException.
        /// </summary>
        /// <param name="keyValuePairs">Dictionary with Key/Value pairs to be displayed in the front page of the ModuleManager UI</param>
        public void SetProperties(Dictionary<string, string> keyValuePairs)
        {
            if (ModManAgent == null)
            {
                throw new ModuleManagerException("Module Agent already disposed");
            }
            try
            {
                int ret = ModManAgent.SetProperties(ModuleToken, keyValuePairs);
                // Service result codes: 0 means the module is not claimed, 2 means the dictionary
                // was rejected, and any other value counts as success.
                if (ret == 0)
                {
                    throw new ModuleManagerException("Module must be claimed before this method is accessible");
                }
                else if (ret == 2)
                {
                    throw new ArgumentException();
                }
            }
            catch (ModuleManagerException)
            {
                throw;
            }
            catch (ArgumentException)
            {
                throw;
            }
            catch (Exception)
            {
                CleanupChannels();
                throw new ModuleManagerException("Module Manager Service is unavailable");
            }
        }

        /// <summary>
        /// ClearProperties method.
        /// Used (along with Set Properties) to remove high level properties 
        /// to be displayed in the ModuleManager app on to the main properties shown in the front page.
        /// May raise the ModuleManagerException.
        /// </summary>
        public void ClearProperties()
        {
            if (ModManAgent == null)
            {
                throw new ModuleManagerException("Module Agent already disposed");
            }
            try
            {
                if (!ModManAgent.ClearProperties(ModuleToken))
                {
                    throw new ModuleManagerException("Module must be claimed before this method is accessible");
                }
            }
            catch (ModuleManagerException)
            {
                throw;
            }
            catch (Exception)
            {
                CleanupChannels();
                throw new ModuleManagerException("Module Manager Service is unavailable");
            }
        }

        /// <summary>
        /// Disposable interface implementation
        /// Removes the duplex channel to the Module Manager Agent
        /// </summary>
        public void Dispose()
        {
            // Dispose and a failed service call leave the same state: the proxy is null and every
            // public method throws "already disposed". Calling Dispose again has no further
            // effect.
            Disconnect();
        }

        /// <summary>
        /// RegisterScioConfiguration method
        /// Module callers can use this method to publish the list of supported SCIO configurations,
        /// and request being assigned an Sciohost GPIO pin on the Ecu.
        /// </summary>
        /// <param name="config">ScioConfiguration with data to publish</param>
        /// <returns>A ScioHostPin object with a handle to the pin allocated</returns>
        public ScioHostPin RegisterScioConfiguration(ScioConfiguration config)
        {
            ScioHostPin scioHostPin = null;

            if (ModManAgent == null)
            {
                throw new ModuleManagerException("Module Agent already disposed");
            }
            try
            {
                int scioChannel = ModManAgent.ScioAcquireChannel(ModuleToken, config);
                // -1 means the service assigned no channel. The method then returns null rather
                // than throwing, so callers must check the result.
                if (scioChannel != AgentAdapterAuxiliary.ScioAcquisitionFailure)
                {
                    // The pin is built on this adapter's proxy as it is at this moment, so it
                    // relies on this adapter not having been disposed.
                    scioHostPin = new ScioHostPin(ModManAgent, ModuleToken, scioChannel, config);
                }
            }
            catch (Exception)
            {
                CleanupChannels();
                throw new ModuleManagerException("Module Manager Service is unavailable");
            }

            return scioHostPin;
        }

        /// <summary>
        ///  GetScioConfigurations method
        ///  Module callers can use this method to query the supported SCIO configurations by the ECU.
        /// </summary>
        /// <param name="channel">integer representing the channel to receive the configurations</param>
        /// <returns>List of ScioConfigurations with information about the ECU support for SCIO</returns>
        public List<ScioConfiguration> GetScioConfigurations(int channel)
        {
            List<ScioConfiguration> configs = null;

            if (ModManAgent == null)
            {
                throw new ModuleManagerException("Module Agent already disposed");
            }
            try
            {
                // configs is whatever the service writes to the out value, so a null list can come
                // back without any exception.
                ModManAgent.ScioGetScenarioInfo(ModuleToken, channel, out configs);
            }
            catch (Exception)
            {
                CleanupChannels();
                throw new ModuleManagerException("Module Manager Service is unavailable");
            }
            return configs;
        }


        /// <summary>
        /// PoweringOff event.
        /// Provides notification of the Power Hook Switch being released and the module about to be powered off
        /// </summary>
        public event EventHandler<EventArgs> PoweringOff;
        /// <summary>
        /// PoweredOn event.
        /// Provides notification of the module being powered on and ready to operate
        /// </summary>
        public event EventHandler<EventArgs> PoweredOn;
        /// <summary>
        /// StateChanging event.
        /// Provides notification of a module bay state change.
        /// </summary>
        public event EventHandler<ModuleBayStateChangingEventArgs> StateChanging;
        /// <summary>
        /// StateChanged event.
        /// Provides notification of a module bay state change.
        /// </summary>
        public event EventHandler<ModuleBayStateChangedEventArgs> StateChanged;
        /// <summary>
        /// ModuleDetached event.
        /// Provides notification that the module has been detached from the Module Manager.
        /// </summary>
        public event EventHandler<EventArgs> ModuleDetached;
        /// <summary>
        /// ScioConfigurationRegistered event.
        /// Provides notification that the specified ScioConfiguration has been enabled.
        /// </summary>
        public event EventHandler<ScioConfigurationChangeEventArgs> ScioConfigurationRegistered;
        /// <summary>
        /// ScioConfigurationDeregistered event.
        /// Provides notification that the specified ScioConfiguration has been disabled.
        /// </summary>
        public event EventHandler<ScioConfigurationChangeEventArgs> ScioConfigurationDeregistered;
        /// <summary>
        /// ScioStateChanged event.
        /// Provides notification that the specified channel generated an input telegram.
        /// </summary>
        public event EventHandler<ScioStateChangedEventArgs> ScioStateChanged;

        /// <summary>
        /// PrePowerOff method
        /// Module Manager Callback method
        /// </summary>
        /// <param name="moduleToken">integer representing the module token to which this method applies</param>
        void IModManAgentCallbackContract.PrePowerOff(int moduleToken)
        {
            // The service may send callbacks for other module tokens over this channel, so each
            // handler fires only for the token this adapter was built with. With
            // ConcurrencyMode.Multiple and no synchronization context, callbacks can run at the
            // same time on WCF worker threads. Handlers must do their own locking and marshal any
            // UI work.
            if ((PoweringOff != null) && (moduleToken == ModuleToken))
            {
                PoweringOff?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// PostPowerOn method
        /// Module Manager Callback method
        /// </summary>
        /// <param name="moduleToken">integer representing the module token to which this method applies</param>
        void IModManAgentCallbackContract.PostPowerOn(int moduleToken)
        {
            if ((PoweredOn != null) && (moduleToken == ModuleToken))
            {
                PoweredOn?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// ModuleDetached method
        /// Module Manager Callback method
        /// </summary>
        /// <param name="moduleToken">integer representing the module token to which this method applies</param>
        void IModManAgentCallbackContract.ModuleDetached(int moduleToken)
        {
            if ((ModuleDetached != null) && (moduleToken == ModuleToken))
            {
                ModuleDetached?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// StateChanging method
        /// Module Manager Callback method
        /// </summary>
        /// <param name="moduleToken">integer representing the module token to which this method applies</param>
        /// <param name="currentState">detailed current state</param>
        /// <param name="pendingState">detailed pending state</param>
        void IModManAgentCallbackContract.StateChanging(int moduleToken, ModuleStatus.DetailedState currentState, ModuleStatus.DetailedState pendingState)
        {
            if ((StateChanging != null) && (moduleToken == ModuleToken))
            {
                // The states are passed through as received; no check is made that they differ.
                StateChanging?.Invoke(this, new ModuleBayStateChangingEventArgs(currentState, pendingState));
            }
        }

        /// <summary>
        /// StateChanged method
        /// Module Manager Callback method
        /// </summary>
        /// <param name="moduleToken">integer representing the module token to which this method applies</param>
        /// <param name="previousState">detailed previous state</param>
        /// <param name="currentState">detailed new current state</param>
        void IModManAgentCallbackContract.StateChanged(int moduleToken, ModuleStatus.DetailedState previousState, ModuleStatus.DetailedState currentState)
        {
            if ((StateChanged != null) && (moduleToken == ModuleToken))
            {
                StateChanged?.Invoke(this, new ModuleBayStateChangedEventArgs(previousState, currentState));
            }
        }

        /// <summary>
        /// ScioConfigurationRegistered method
        /// Module Manager Callback method
        /// </summary>
        /// <param name="moduleToken">integer representing the module token to which this method applies</param>
        /// <param name="configuration">ScioConfiguration instance of the configuration</param>
        void IModManAgentCallbackContract.ScioConfigurationRegistered(int moduleToken, ScioConfiguration configuration)
        {
            if ((ScioConfigurationRegistered != null) && (moduleToken == ModuleToken))
            {
                ScioConfigurationRegistered?.Invoke(this, new ScioConfigurationChangeEventArgs(configuration));
            }
        }

        /// <summary>
        /// ScioConfigurationDeregistered method
        /// Module Manager Callback method
        /// </summary>
        /// <param name="moduleToken">integer representing the module token to which this method applies</param>
        /// <param name="configuration">ScioConfiguration instance of the configuration</param>
        void IModManAgentCallbackContract.ScioConfigurationDeregistered(int moduleToken, ScioConfiguration configuration)
        {
            if ((ScioConfigurationDeregistered != null) && (moduleToken == ModuleToken))
            {
                ScioConfigurationDeregistered?.Invoke(this, new ScioConfigurationChangeEventArgs(configuration));
            }
        }

        /// <summary>
        /// ScioStateChanged method
        /// Module Manager Callback method
        /// </summary>
        /// <param name="moduleToken">integer representing the module token to which this method applies</param>
        /// <param name="channel">integer representing the channel to which this method applies</param>
        /// <param name="level">boolean representing the new state of the configured pin</param>
        void IModManAgentCallbackContract.ScioStateChanged(int moduleToken, int channel, bool level)
        {
            if ((ScioStateChanged != null) && (moduleToken == ModuleToken))
            {
                ScioStateChanged?.Invoke(this, new ScioStateChangedEventArgs(channel, level));
            }
        }

        /// <summary>
        /// CreateChannel only builds the proxy and does not open the pipe, so a true result does
        /// not mean the service is reachable. Connection errors surface on the first service call,
        /// normally ClaimModule.
        /// </summary>
        private bool Connect()
        {
            bool success = false;

            try
            {
                // Named pipes reach only the local machine. Security mode None means no transport
                // security is applied on the pipe.
                NetNamedPipeBinding moduleManagerBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
                // The service must listen on this exact address for callbacks and calls to reach
                // it.
                EndpointAddress moduleManagerAddress = new EndpointAddress(AgentAdapterAuxiliary.ServerAddress);

                // Setup the channel factory (duplex channel)
                ModManAgentFactory = new DuplexChannelFactory<IModManAgentContract>(new InstanceContext(this), moduleManagerBinding, moduleManagerAddress);
                ModManAgent = ModManAgentFactory.CreateChannel();
                success = true;
            }
            catch (Exception)
            {
            }

            IsConnected = success;

            if (!IsConnected)
            {
                // Tidy up any channels and locally opened resources
                CleanupChannels();
            }

            return success;
        }

        private bool Disconnect()
        {
            CleanupChannels();
            // Always true; cleanup failures are absorbed inside CleanupChannels.
            return true;
        }

        private void CleanupChannels()
        {
            if (ModManAgent != null)
            {
                // Close can throw on a faulted channel. Abort then tears it down without the
                // graceful handshake, so cleanup itself never throws from here.
                try
                {
                    ((IClientChannel)ModManAgent).Close();
                    ModManAgentFactory.Close();
                }
                catch (Exception)
                {
                    ((IClientChannel)ModManAgent).Abort();
                    ModManAgentFactory.Abort();
                }
                ((IDisposable)ModManAgent).Dispose();
                // A null proxy is the marker every public method checks to decide that the adapter
                // is disposed.
                ModManAgent = null;
            }

            // IsConnected is cleared even when no proxy existed, so the method can be called
            // repeatedly.
            IsConnected = false;
        }

        /// <summary>
        /// This token is passed on every service call and is used to filter incoming callbacks.
        /// </summary>
        private int ModuleToken;

        private bool IsConnected;

        private IModManAgentContract ModManAgent;

        private DuplexChannelFactory<IModManAgentContract> ModManAgentFactory;

    }
}
