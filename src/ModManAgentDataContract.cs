using System;
using System.Runtime.Serialization;

namespace Brimeto.Empower.Agent
{
    /// <summary>
    /// SCIO channel configuration which is receivable via callback
    /// </summary>
    [DataContract(Namespace = "https://modman.example")]
    [KnownType(typeof(ScioConfiguration))]
    public class ScioConfiguration
    {
        /// <summary>
        /// Private setters on the public properties let DataContractSerializer fill values on
        /// receipt while keeping the type read-only to callers.
        /// </summary>
        private int ChannelInternal;
        private string ScenarioNameInternal;
        private string HostRoleInternal;
        private ScioPinType HostConfigurationInternal;
        private string ModuleRoleInternal;
        private ScioPinType ModuleConfigurationInternal;
        private uint ModuleBayIndexInternal;

        /// <summary>
        /// DataMember names come from the property names, so renaming a property breaks the wire
        /// format with the service.
        /// </summary>
        [DataMember]
        public int Channel { get { return ChannelInternal; } private set { ChannelInternal = value; } }
        [DataMember]
        public string ScenarioName { get { return ScenarioNameInternal; } private set { ScenarioNameInternal = value; } }
        [DataMember]
        public string HostRole { get { return HostRoleInternal; } private set { HostRoleInternal = value; } }
        [DataMember]
        public ScioPinType HostPinType { get { return HostConfigurationInternal; } private set { HostConfigurationInternal = value; } }
        [DataMember]
        public string ModuleRole { get { return ModuleRoleInternal; } private set { ModuleRoleInternal = value; } }
        [DataMember]
        public ScioPinType ModulePinType { get { return ModuleConfigurationInternal; } private set { ModuleConfigurationInternal = value; } }
        [DataMember]
        public UInt32 ModuleBayIndex { get { return ModuleBayIndexInternal; } private set { ModuleBayIndexInternal = value; } }

        /// <summary>
        /// Scio channel configuraiton constructor
        /// </summary>
        public ScioConfiguration(int channel, string scenario, string hostRole, ScioPinType hostConfiguration, string moduleRole, ScioPinType moduleConfiguration, uint moduleBayIndex)
        {
            ChannelInternal = channel;
            ScenarioNameInternal = scenario;
            HostRoleInternal = hostRole;
            HostConfigurationInternal = hostConfiguration;
            ModuleRoleInternal = moduleRole;
            ModuleConfigurationInternal = moduleConfiguration;
            ModuleBayIndexInternal = moduleBayIndex;
        }
    }

    /// <summary>
    /// Represents arguments for an event indicating whether the module bay is in transition state
    /// </summary>
    public class ModuleBayStateChangingEventArgs : EventArgs
    {
        #region Private Fields

        private Common.ModuleStatus.DetailedState CurrentStateInternal;
        private Common.ModuleStatus.DetailedState PendingStateInternal;

        #endregion

        #region Constructors

        /// <summary>
        /// Read-only views, so handlers of the same event cannot alter the states seen by other
        /// subscribers.
        /// </summary>
        public Common.ModuleStatus.DetailedState CurrentState { get { return CurrentStateInternal; } }
        public Common.ModuleStatus.DetailedState PendingState { get { return PendingStateInternal; } }

        /// <summary>
        /// Represents object on module bay state change in progress
        /// </summary>
        public ModuleBayStateChangingEventArgs(Common.ModuleStatus.DetailedState currentState, Common.ModuleStatus.DetailedState pendingState)
        {
            CurrentStateInternal = currentState;
            PendingStateInternal = pendingState;
        }

        #endregion
    }

    /// <summary>
    /// Represents arguments for an event indicating whether the module bay state is changed
    /// </summary>
    public class ModuleBayStateChangedEventArgs : EventArgs
    {
        #region Private Fields

        private Common.ModuleStatus.DetailedState CurrentStateInternal;
        private Common.ModuleStatus.DetailedState PreviousStateInternal;

        #endregion

        #region Constructors

        public Common.ModuleStatus.DetailedState CurrentState { get { return CurrentStateInternal; } }
        public Common.ModuleStatus.DetailedState PreviousState { get { return PreviousStateInternal; } }

        /// <summary>
        /// Represents arguments for an event indicating whether the module bay state is changed
        /// </summary>
        public ModuleBayStateChangedEventArgs(Common.ModuleStatus.DetailedState previousState, Common.ModuleStatus.DetailedState currentState)
        {
            CurrentStateInternal = currentState;
            PreviousStateInternal = previousState;
        }

        #endregion
    }

    /// <summary>
    /// Module scio configuration targeted updates
    /// </summary>
    public class ScioConfigurationChangeEventArgs
    {
        #region Private Fields

        private ScioConfiguration ConfigurationInternal;

        #endregion

        #region Constructors

        public ScioConfiguration Configuration { get { return ConfigurationInternal; } }

        /// <summary>
        /// Represents arguments when a scio configuration is registered or deregistered
        /// </summary>
        public ScioConfigurationChangeEventArgs(ScioConfiguration configuration)
        {
            ConfigurationInternal = configuration;
        }

        #endregion
    }

    /// <summary>
    /// Module scio pin level updates
    /// </summary>
    public class ScioStateChangedEventArgs : EventArgs
    {
        #region Private Fields

        #endregion

        #region Constructors

        /// <summary>
        /// Get-only auto-properties can be set only in the constructor, so the arguments are
        /// immutable.
        /// </summary>
        public int Channel { get; }
        public bool Level { get; }

        /// <summary>
        /// Represents arguments when a scio pin sends an interrupt to the module
        /// </summary>
        public ScioStateChangedEventArgs(int channel, bool level)
        {
            Channel = channel;
            Level = level;
        }

        #endregion
    }
}
