using System;

namespace Brimeto.Empower.Agent
{
    /// <summary>
    /// Represents global host signal pin on the MOD, which are claimable / releasable from other processes and applications
    /// </summary>
    public class ScioHostPin : IDisposable
    {
        #region Fields

        /// <summary>
        /// Token identifying the claimed module; passed unchanged on every service call.
        /// </summary>
        private int ModuleToken;

        /// <summary>
        /// Handle issued by ScioAcquireChannel; expected to be zero or greater, since the agent
        /// uses -1 for a failed acquisition.
        /// </summary>
        private int AcquisitionHandle;

        private IModManAgentContract ModManAgent;

        /// <summary>
        /// Snapshot of the configuration requested at acquisition; it is not refreshed when the
        /// service reports changes.
        /// </summary>
        private ScioConfiguration ScioConfig;

        #endregion

        #region Constructors

        /// <summary>
        /// Internal constructor, only module manager agent is permitted to instantiate instances of this class.
        /// </summary>
        internal ScioHostPin(IModManAgentContract modManAgent, int moduleToken, int acquisitionHandle, ScioConfiguration scioConfig)
        {
            // The instance keeps no state about its current mode, so each call is checked only by
            // the service.
            AcquisitionHandle = acquisitionHandle;
            ModManAgent = modManAgent;
            ModuleToken = moduleToken;
            ScioConfig = scioConfig;
        }

        #endregion

        #region Functions

        /// <summary>
        /// Set the module pin mode to input host pin ro enable in host role
        /// </summary>
        /// <param name="eventName">interrupt event name to be signaled</param>
        /// <param name="detectRisingEdge">Interrupt on rising edge</param>
        /// <param name="detectFallingEdge">Interrupt on falling edge</param>
        /// <param name="pullUp">Enable pull up resister</param>
        public void SetModeInput(string eventName, bool detectRisingEdge, bool detectFallingEdge, bool pullUp)
        {
            // Every service call is wrapped so callers only ever see ModuleManagerException: a
            // false result keeps its specific message, while any other failure, such as a channel
            // fault or timeout, is reported as the service being unavailable.
            try
            {
                // The pin is addressed by the pair of module token and acquisition handle, so both
                // must come from the same successful acquisition.
                if (!ModManAgent.ScioSetInput(ModuleToken, AcquisitionHandle, eventName, detectRisingEdge, detectFallingEdge, pullUp))
                {
                    throw new Common.ModuleManagerException("Module Manager failed to configure Input Mode");
                }
            }
            catch (Common.ModuleManagerException) { throw; }
            catch (Exception) { throw new Common.ModuleManagerException("Module Manager Service is unavailable"); }
        }

        /// <summary>
        /// Set the module pin mode to tri stated host pin ro disable in host role
        /// </summary>
        public void SetModeOutput(bool initialState)
        {
            try
            {
                // initialState sets the output level applied when the pin switches to output mode.
                if (!ModManAgent.ScioSetOutput(ModuleToken, AcquisitionHandle, initialState))
                {
                    throw new Common.ModuleManagerException("Module Manager failed to configure Output Mode");
                }
            }
            catch (Common.ModuleManagerException) { throw; }
            catch (Exception) { throw new Common.ModuleManagerException("Module Manager Service is unavailable"); }
        }

        /// <summary>
        /// Set the module pin mode to tri stated with host pin configured to disable in host role
        /// </summary>
        public void SetModeTristate()
        {
            try
            {
                if (!ModManAgent.ScioSetTriStated(ModuleToken, AcquisitionHandle))
                {
                    throw new Common.ModuleManagerException("Module Manager failed to configure Tristate Mode");
                }
            }
            catch (Common.ModuleManagerException) { throw; }
            catch (Exception) { throw new Common.ModuleManagerException("Module Manager Service is unavailable"); }
        }

        /// <summary>
        /// Switch the module Pps line enabled or disabled, if module pin mode is output
        /// </summary>
        /// <param name="enable">input/output pin state</param>
        public void SetPpsEnable(bool enable)
        {
            try
            {
                if (!ModManAgent.ScioSetPpsEnable(ModuleToken, AcquisitionHandle, enable))
                {
                    throw new Common.ModuleManagerException("Module Manager failed to enable PPS to " + enable.ToString());
                }
            }
            catch (Common.ModuleManagerException) { throw; }
            catch (Exception) { throw new Common.ModuleManagerException("Module Manager Service is unavailable"); }
        }

        /// <summary>
        /// Read the current level of the pin
        /// </summary>
        /// <param name="high">pin level</param>
        public bool GetLevel(out bool high)
        {
            // GetLevel is the only operation that reports the service result as a return value
            // instead of throwing on false, so callers must check it before trusting the level in
            // high.
            bool rc=false;
            try
            {
                rc = ModManAgent.ScioGetLevel(ModuleToken, AcquisitionHandle, out high);
            }
            catch (Exception) { throw new Common.ModuleManagerException("Module Manager Service is unavailable"); }
            // When rc is false, high is whatever the service sent back and carries no meaning.
            return rc;
        }

        /// <summary>
        /// Switch the module high or low on tristated host and bidirectional module
        /// </summary>
        /// <param name="high">output level</param>
        public void SetOutputLevel(bool high)
        {
            try
            {
                if (!ModManAgent.ScioSetOutputLevel(ModuleToken, AcquisitionHandle, high))
                {
                    throw new Common.ModuleManagerException("Module Manager failed to set output level");
                }
            }
            catch (Common.ModuleManagerException) { throw; }
            catch (Exception) { throw new Common.ModuleManagerException("Module Manager Service is unavailable"); }
        }

        /// <summary>
        /// Maintain config persistent till module power off
        /// </summary>
        /// <param name="maintain">keep the configuration</param>
        public void ScioMaintainConfigWhenOff(bool maintain)
        {
            try
            {
                if (!ModManAgent.ScioMaintainConfigWhenOff(ModuleToken, AcquisitionHandle, maintain))
                {
                    throw new Common.ModuleManagerException("Module Manager failed to set maintain config when off");
                }
            }
            catch (Common.ModuleManagerException) { throw; }
            catch (Exception) { throw new Common.ModuleManagerException("Module Manager Service is unavailable"); }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Command channel number
        /// </summary>
        public int Channel { get { return ScioConfig.Channel; } }

        #endregion

        #region IDisposable

        /// <summary>
        /// Release the global host signal.  Host pin context will be returned to default disable input
        /// </summary>
        public void Dispose()
        {
            // Dispose lets exceptions escape, so disposing after the service has gone throws
            // ModuleManagerException; a using block will surface that error at block exit.
            try
            {
                // Releasing hands the channel back to the service for other processes; the handle
                // must not be used on this instance afterwards.
                ModManAgent.ScioReleaseChannel(ModuleToken, AcquisitionHandle);
            }
            catch (Exception) { throw new Common.ModuleManagerException("Module Manager Service is unavailable"); }
        }

        #endregion
    }
}
