using System;

namespace Brimeto.Empower.Common
{
    /// <summary>
    /// ModuleManagerException class.
    /// Raised by the agent adapter and its host pins when the Module Manager Service refuses a call or cannot be reached.
    /// </summary>
    public class ModuleManagerException : Exception
    {
        /// <summary>
        /// ModuleManagerException class constructor.
        /// </summary>
        /// <param name="message">string describing the failure</param>
        public ModuleManagerException(string message) : base(message)
        {
        }
    }
}
