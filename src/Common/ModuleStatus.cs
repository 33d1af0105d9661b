using System.Runtime.Serialization;

namespace Brimeto.Empower.Common
{
    /// <summary>
    /// Status of a module as reported by the Module Manager Service.
    /// </summary>
    public interface IModuleStatus
    {
        /// <summary>
        /// Index of the module bay the module sits in.
        /// </summary>
        uint ModuleBayIndex { get; }
    }

    /// <summary>
    /// ModuleStatus class.
    /// Holds the states of a module bay and the errors a module can report.
    /// </summary>
    public static class ModuleStatus
    {
        /// <summary>
        /// States a module bay passes through, from detached to powered on and off.
        /// </summary>
        public enum DetailedState
        {
            Detached = 0,
            Attached,
            PoweringOn,
            PoweredOn,
            PoweringOff,
            PoweredOff
        }

        /// <summary>
        /// Unrecoverable errors a module can report through NotifyUnrecoverableError.
        /// </summary>
        public enum ErrorCode
        {
            HardwareFailure = 0,
            FirmwareFailure,
            CommunicationFailure,
            OverTemperature
        }
    }

    /// <summary>
    /// Module status sent by the Module Manager Service in reply to GetModuleDetails.
    /// </summary>
    [DataContract(Namespace = "https://modman.example")]
    public class ModuleStatusImpl : IModuleStatus
    {
        private uint ModuleBayIndexInternal;

        [DataMember]
        public uint ModuleBayIndex { get { return ModuleBayIndexInternal; } private set { ModuleBayIndexInternal = value; } }

        /// <summary>
        /// Module status constructor
        /// </summary>
        public ModuleStatusImpl(uint moduleBayIndex)
        {
            ModuleBayIndexInternal = moduleBayIndex;
        }
    }

    /// <summary>
    /// USB details of a module, known to the wire contract; the agent reads none of its members.
    /// </summary>
    [DataContract(Namespace = "https://modman.example")]
    public class ModuleUsbDetailsImpl
    {
    }
}
