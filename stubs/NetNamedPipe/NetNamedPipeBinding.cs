// Stand-in for NetNamedPipeBinding and NetNamedPipeSecurityMode of the System.ServiceModel.NetNamedPipe
// package, which is Windows-only and not served here. It carries WCF duplex sessions between a caller
// and a service in the same process, addressed by their net.pipe URI; see PipeTransport.cs.
using System.ServiceModel.Channels;
using NetNamedPipeStub;

namespace System.ServiceModel
{
    /// <summary>
    /// Security modes of the named-pipe binding; the stand-in has only None: no transport security.
    /// </summary>
    public enum NetNamedPipeSecurityMode
    {
        None
    }

    /// <summary>
    /// Binding for duplex sessions over an in-process pipe addressed by a net.pipe URI.
    /// </summary>
    public class NetNamedPipeBinding : Binding
    {
        /// <summary>
        /// When true, the channels of this binding wait at their address for a caller when opened,
        /// instead of connecting to the side that waits there. The service's side sets it.
        /// </summary>
        public bool AcceptCallers { get; set; }

        /// <summary>
        /// Named-pipe binding; the stand-in applies no security whatever the mode.
        /// </summary>
        public NetNamedPipeBinding(NetNamedPipeSecurityMode securityMode)
        {
        }

        /// <summary>
        /// URI scheme of the addresses this binding reaches.
        /// </summary>
        public override string Scheme { get { return PipeTransportBindingElement.PipeScheme; } }

        /// <summary>
        /// The pipe transport, with no encoder: messages are handed over as buffered copies.
        /// </summary>
        public override BindingElementCollection CreateBindingElements()
        {
            return new BindingElementCollection { new PipeTransportBindingElement { AcceptCallers = AcceptCallers } };
        }
    }
}
