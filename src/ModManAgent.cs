using System.ServiceModel;

namespace Brimeto.Empower.Agent
{
    /// <summary>
    /// Auxiliary class defining global variables shared by the adapter service classes.
    /// </summary>
    class AgentAdapterAuxiliary
    {
        /// <summary>
        /// Named-pipe endpoint, so the service is reachable only from the local machine.
        /// </summary>
        internal const string ServerAddress = "net.pipe://localhost/brimeto/modman/agent";

        /// <summary>
        /// Value ScioAcquireChannel returns when no handle could be acquired; valid handles are
        /// zero or greater.
        /// </summary>
        internal const int ScioAcquisitionFailure = -1;
    }

    /// <summary>
    /// Define WCF interface for callback contract
    /// </summary>
    [ServiceContract(Namespace = "https://agent.modman.example")]
    [ServiceKnownType(typeof(ScioConfiguration))]
    interface IModManAgentCallbackContract
    {
        #region Contractual Members

        /// <summary>
        /// Callback operations are invoked by the service on this client over the duplex channel,
        /// so their signatures must match the service's exactly.
        /// </summary>
        [OperationContract]
        void PrePowerOff(int moduleToken);

        [OperationContract]
        void PostPowerOn(int moduleToken);

        /// <summary>
        /// Sent before a transition completes, carrying both the state now in force and the state
        /// being moved to.
        /// </summary>
        [OperationContract]
        void StateChanging(int moduleToken, Common.ModuleStatus.DetailedState currentState, Common.ModuleStatus.DetailedState pendingState);

        /// <summary>
        /// Sent after a transition, with the previous state first and the new state second.
        /// </summary>
        [OperationContract]
        void StateChanged(int moduleToken, Common.ModuleStatus.DetailedState previousState, Common.ModuleStatus.DetailedState currentState);

        [OperationContract]
        void ModuleDetached(int moduleToken);

        #endregion

        #region Scio Data Contract

        //Used via Scio Module event.  Indicates that a scio configuration has been registered
        [OperationContract]
        void ScioConfigurationRegistered(int moduleToken, ScioConfiguration configuration);

        //Used via Scio Module event.  Indicates that a scio configuration has been deregistered. The group members have been deregistered
        [OperationContract]
        void ScioConfigurationDeregistered(int moduleToken, ScioConfiguration configuration);

        //Used by scio to enable/disable callback events
        [OperationContract]
        void ScioStateChanged(int moduleToken, int channel, bool level);

        #endregion
    }

    /// <summary>
    /// Define WCF interface for agent contract
    /// </summary>
    [ServiceContract(Namespace = "https://agent.modman.example", CallbackContract = typeof(IModManAgentCallbackContract))]
    [ServiceKnownType(typeof(Common.ModuleStatusImpl))]
    [ServiceKnownType(typeof(Common.ModuleUsbDetailsImpl))]
    [ServiceKnownType(typeof(ScioConfiguration))]
    interface IModManAgentContract
    {
        #region methods

        #region Required by Both API v1 & v2

        /// <summary>
        /// The result is a ModErrorCode rather than a bool, so callers can tell a missing
        /// verification file from a failed authorization or a wrong token.
        /// </summary>
        [OperationContract]
        ModErrorCode ClaimModule(int moduleToken, string verificationFile);

        [OperationContract]
        bool SetVbusOnSuspend(int moduleToken, bool enable);

        [OperationContract]
        bool SetAirplaneModeSupport(int moduleToken, bool enable, string radioManagerName);

        [OperationContract]
        bool GetModuleDetails(int moduleToken, out Common.IModuleStatus moduleDetails);

        [OperationContract]
        bool NotifyAgentEnable(int moduleToken, bool enable);

        [OperationContract]
        bool NotifyUnrecoverableError(int moduleToken, Common.ModuleStatus.ErrorCode errorCode, string errorMessage);

        #endregion

        #region Properties Methods

        // Required by Both API v1 & v2
        [OperationContract]
        int SetProperties(int moduleToken, System.Collections.Generic.Dictionary<string, string> keyValuePairs);

        // Required by Both API v1 & v2
        [OperationContract]
        bool ClearProperties(int moduleToken);

        //required by API v2
        [OperationContract]
        void Release(int moduleToken);

        #endregion // end of Properties

        #region Scio Methods

        #region Required by API v1

        // Required by API v1
        /// <returns>
        /// IF zero or greater integer - the acquisition handle
        /// IF negative -1 - failure
        /// </returns>
        [OperationContract]
        int ScioAcquireChannel(int moduleToken, ScioConfiguration desiredConfiguration);

        /// <summary>
        /// The out list returns every configuration in the scenario for the given channel.
        /// </summary>
        [OperationContract]
        bool ScioGetScenarioInfo(int moduleToken, int channel, out System.Collections.Generic.List<ScioConfiguration> scenarioConfigurations);

        #endregion

        #region Required by API v2

        // Required by API v2
        [OperationContract]
        bool ScioSetInput(int moduleToken, int acquisitionHandle, string interruptEvent, bool detectRisingEdge, bool detectFallingEdge, bool pullUp);

        // Required by API v2
        [OperationContract]
        bool ScioSetOutput(int moduleToken, int acquisitionHandle, bool initialState);

        // Required by API v2
        [OperationContract]
        bool ScioSetTriStated(int moduleToken, int acquisitionHandle);

        // Required by API v2
        [OperationContract]
        bool ScioSetPpsEnable(int moduleToekn, int acquisitionHandle, bool enable);

        // Required by API v2
        [OperationContract]
        bool ScioGetLevel(int moduleToken, int acquisitionHandle, out bool high);

        // Required by API v2
        [OperationContract]
        bool ScioSetOutputLevel(int moduleToken, int acquisitionHandle, bool high);

        // Required by API v2
        [OperationContract]
        void ScioReleaseChannel(int moduleToken, int acquisitionHandle);

        // Required by API v2
        [OperationContract]
        bool ScioMaintainConfigWhenOff(int moduleToken, int acquisitionHandle, bool maintain);

        #endregion

        #endregion

        #region Api Level Methods For (API v1, v2)

        /// <summary>
        /// Get the API version level used
        /// </summary>
        [OperationContract]
        int GetApiLevel();

        /// <summary>
        /// Set the API version level that is going to be used
        /// </summary>
        [OperationContract]
        void SetApiLevel(int moduleToken, int level);

        #endregion

        #endregion
    }

    /// <summary>
    /// List of error codes which can be returned by module manager agent service
    /// </summary>
    public enum ModErrorCode : int
    {
        /// <summary>
        /// Success must remain zero, and the following members are numbered in sequence, so
        /// reordering them changes the values exchanged with the service.
        /// </summary>
        [System.ComponentModel.Description("Operation was successful")]
        Success = 0,

        [System.ComponentModel.Description("The file was not found")]
        FileNotFound,

        [System.ComponentModel.Description("The authorization failed")]
        Unauthorized,

        [System.ComponentModel.Description("The token did not match")]
        InvalidToken,
    };

    /// <summary>
    /// Scio host pin configurations
    /// </summary>
    public enum ScioPinType
    {
        //default
        HiZ = 0x00,

        Input = 0x01,

        Output = 0x02,

        /// <summary>
        /// Bidirectional is 3, which equals Input | Output, but the enum carries no Flags
        /// attribute, so it is not meant to be combined.
        /// </summary>
        Bidirectional = 0x03,

        PPS = 0x04
    }
}
