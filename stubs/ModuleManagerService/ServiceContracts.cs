// Stand-in for the Module Manager Service: its own copy of the agent wire contracts, seen from the
// service's side. The service's side is played by a duplex WCF client: its outgoing contract carries the
// callback operations under the name IModManAgentContract, so that their actions are those the agent
// expects, and its callback contract carries the operations the agent calls.
using System.Collections.Generic;
using System.ServiceModel;
using Brimeto.Empower.Agent;
using Brimeto.Empower.Common;

namespace Brimeto.Empower.ModuleManagerService
{
    /// <summary>
    /// Operations the service calls on a connected agent.
    /// </summary>
    [ServiceContract(Name = "IModManAgentContract", Namespace = "https://agent.modman.example", CallbackContract = typeof(IAgentServiceContract))]
    [ServiceKnownType(typeof(ScioConfiguration))]
    public interface IAgentCallbackContract
    {
        [OperationContract]
        void PrePowerOff(int moduleToken);

        [OperationContract]
        void PostPowerOn(int moduleToken);

        [OperationContract]
        void StateChanging(int moduleToken, ModuleStatus.DetailedState currentState, ModuleStatus.DetailedState pendingState);

        [OperationContract]
        void StateChanged(int moduleToken, ModuleStatus.DetailedState previousState, ModuleStatus.DetailedState currentState);

        [OperationContract]
        void ModuleDetached(int moduleToken);

        [OperationContract]
        void ScioConfigurationRegistered(int moduleToken, ScioConfiguration configuration);

        [OperationContract]
        void ScioConfigurationDeregistered(int moduleToken, ScioConfiguration configuration);

        [OperationContract]
        void ScioStateChanged(int moduleToken, int channel, bool level);
    }

    /// <summary>
    /// Operations an agent calls on the service.
    /// </summary>
    [ServiceContract(Namespace = "https://agent.modman.example")]
    [ServiceKnownType(typeof(ModuleStatusImpl))]
    [ServiceKnownType(typeof(ModuleUsbDetailsImpl))]
    [ServiceKnownType(typeof(ScioConfiguration))]
    public interface IAgentServiceContract
    {
        [OperationContract]
        ModErrorCode ClaimModule(int moduleToken, string verificationFile);

        [OperationContract]
        bool SetVbusOnSuspend(int moduleToken, bool enable);

        [OperationContract]
        bool SetAirplaneModeSupport(int moduleToken, bool enable, string radioManagerName);

        [OperationContract]
        bool GetModuleDetails(int moduleToken, out IModuleStatus moduleDetails);

        [OperationContract]
        bool NotifyAgentEnable(int moduleToken, bool enable);

        [OperationContract]
        bool NotifyUnrecoverableError(int moduleToken, ModuleStatus.ErrorCode errorCode, string errorMessage);

        [OperationContract]
        int SetProperties(int moduleToken, Dictionary<string, string> keyValuePairs);

        [OperationContract]
        bool ClearProperties(int moduleToken);

        [OperationContract]
        void Release(int moduleToken);

        [OperationContract]
        int ScioAcquireChannel(int moduleToken, ScioConfiguration desiredConfiguration);

        [OperationContract]
        bool ScioGetScenarioInfo(int moduleToken, int channel, out List<ScioConfiguration> scenarioConfigurations);

        [OperationContract]
        bool ScioSetInput(int moduleToken, int acquisitionHandle, string interruptEvent, bool detectRisingEdge, bool detectFallingEdge, bool pullUp);

        [OperationContract]
        bool ScioSetOutput(int moduleToken, int acquisitionHandle, bool initialState);

        [OperationContract]
        bool ScioSetTriStated(int moduleToken, int acquisitionHandle);

        [OperationContract]
        bool ScioSetPpsEnable(int moduleToekn, int acquisitionHandle, bool enable);

        [OperationContract]
        bool ScioGetLevel(int moduleToken, int acquisitionHandle, out bool high);

        [OperationContract]
        bool ScioSetOutputLevel(int moduleToken, int acquisitionHandle, bool high);

        [OperationContract]
        void ScioReleaseChannel(int moduleToken, int acquisitionHandle);

        [OperationContract]
        bool ScioMaintainConfigWhenOff(int moduleToken, int acquisitionHandle, bool maintain);

        [OperationContract]
        int GetApiLevel();

        [OperationContract]
        void SetApiLevel(int moduleToken, int level);
    }
}
