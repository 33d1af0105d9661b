// Stand-in for the named-pipe transport of the System.ServiceModel.NetNamedPipe package: an in-process
// pipe. A channel opened with AcceptCallers waits at its address; a channel opened without it pairs with
// one waiting channel there, or fails at once when none waits. Each message is handed to the peer as a
// buffered copy, so its body is really serialized. Closing or aborting either side ends the peer's session.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;

namespace NetNamedPipeStub
{
    /// <summary>
    /// Transport binding element of the in-process pipe.
    /// </summary>
    public class PipeTransportBindingElement : TransportBindingElement
    {
        internal const string PipeScheme = "net.pipe";

        /// <summary>
        /// When true, channels wait at their address for a caller instead of connecting.
        /// </summary>
        public bool AcceptCallers { get; set; }

        public PipeTransportBindingElement()
        {
        }

        private PipeTransportBindingElement(PipeTransportBindingElement other) : base(other)
        {
            AcceptCallers = other.AcceptCallers;
        }

        public override string Scheme { get { return PipeScheme; } }

        public override BindingElement Clone()
        {
            return new PipeTransportBindingElement(this);
        }

        public override bool CanBuildChannelFactory<TChannel>(BindingContext context)
        {
            return typeof(TChannel) == typeof(IDuplexSessionChannel);
        }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            // The channels are paired only within one process through a static table, unlike the
            // library's transport, which reaches a service in another process over an
            // operating-system named pipe.
            return (IChannelFactory<TChannel>)(object)new PipeChannelFactory(context.Binding, AcceptCallers);
        }

        public override T GetProperty<T>(BindingContext context)
        {
            if (typeof(T) == typeof(MessageVersion))
            {
                return (T)(object)MessageVersion.Soap12WSAddressing10;
            }
            return base.GetProperty<T>(context);
        }
    }

    /// <summary>
    /// Creates the pipe's duplex session channels.
    /// </summary>
    internal class PipeChannelFactory : ChannelFactoryBase<IDuplexSessionChannel>
    {
        private readonly bool AcceptCallers;

        internal PipeChannelFactory(IDefaultCommunicationTimeouts timeouts, bool acceptCallers) : base(timeouts)
        {
            AcceptCallers = acceptCallers;
        }

        protected override IDuplexSessionChannel OnCreateChannel(EndpointAddress address, Uri via)
        {
            return new PipeChannel(this, address, via, AcceptCallers);
        }

        protected override void OnOpen(TimeSpan timeout)
        {
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return PipeChannel.ToApm(Task.CompletedTask, callback, state);
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
        }
    }

    /// <summary>
    /// One end of a pipe session.
    /// </summary>
    internal class PipeChannel : ChannelBase, IDuplexSessionChannel, IDuplexSession
    {
        /// <summary>
        /// Channels waiting for a caller, by address.
        /// </summary>
        private static readonly Dictionary<string, LinkedList<PipeChannel>> Waiting = new Dictionary<string, LinkedList<PipeChannel>>();

        private readonly bool Accepts;
        private readonly System.Threading.Channels.Channel<Message> Inbox = System.Threading.Channels.Channel.CreateUnbounded<Message>();
        private readonly TaskCompletionSource<PipeChannel> Connected = new TaskCompletionSource<PipeChannel>(TaskCreationOptions.RunContinuationsAsynchronously);
        private PipeChannel Peer;

        internal PipeChannel(ChannelManagerBase manager, EndpointAddress address, Uri via, bool accepts) : base(manager)
        {
            RemoteAddress = address;
            Via = via;
            Accepts = accepts;
        }

        public EndpointAddress RemoteAddress { get; }
        public Uri Via { get; }
        public EndpointAddress LocalAddress { get { return RemoteAddress; } }
        public IDuplexSession Session { get { return this; } }
        public string Id { get; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Begin/End pair over a task; the returned task carries the caller's state.
        /// </summary>
        internal static IAsyncResult ToApm<T>(Task<T> task, AsyncCallback callback, object state)
        {
            TaskCompletionSource<T> apm = new TaskCompletionSource<T>(state);
            task.ContinueWith(done =>
            {
                if (done.IsFaulted)
                {
                    apm.TrySetException(done.Exception.InnerExceptions);
                }
                else if (done.IsCanceled)
                {
                    apm.TrySetCanceled();
                }
                else
                {
                    apm.TrySetResult(done.Result);
                }
                callback?.Invoke(apm.Task);
            }, TaskScheduler.Default);
            return apm.Task;
        }

        internal static IAsyncResult ToApm(Task task, AsyncCallback callback, object state)
        {
            return ToApm(task.ContinueWith(done =>
            {
                done.GetAwaiter().GetResult();
                return true;
            }, TaskScheduler.Default), callback, state);
        }

        private static T EndApm<T>(IAsyncResult result)
        {
            return ((Task<T>)result).GetAwaiter().GetResult();
        }

        private static void EndApm(IAsyncResult result)
        {
            EndApm<bool>(result);
        }

        #region Open and close

        private Task OpenAsync()
        {
            string key = Via.AbsoluteUri;
            lock (Waiting)
            {
                if (Accepts)
                {
                    if (!Waiting.TryGetValue(key, out LinkedList<PipeChannel> queue))
                    {
                        Waiting[key] = queue = new LinkedList<PipeChannel>();
                    }
                    queue.AddLast(this);
                    return Connected.Task;
                }
                if (!Waiting.TryGetValue(key, out LinkedList<PipeChannel> acceptors) || acceptors.Count == 0)
                {
                    throw new EndpointNotFoundException("There was no endpoint listening at " + key + ".");
                }
                PipeChannel acceptor = acceptors.First.Value;
                acceptors.RemoveFirst();
                Peer = acceptor;
                acceptor.Peer = this;
                acceptor.Connected.TrySetResult(this);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// The open timeout is ignored, so a channel opened with AcceptCallers blocks until a
        /// caller pairs with it or it is closed; the library's channel instead fails with a
        /// TimeoutException once the timeout passes.
        /// </summary>
        protected override void OnOpen(TimeSpan timeout)
        {
            OpenAsync().GetAwaiter().GetResult();
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return ToApm(OpenAsync(), callback, state);
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
            EndApm(result);
        }

        /// <summary>
        /// Ends both directions of the session at once: the peer receives the end of its input,
        /// and a channel still waiting for a caller stops waiting.
        /// </summary>
        private void EndSession()
        {
            lock (Waiting)
            {
                if (Waiting.TryGetValue(Via.AbsoluteUri, out LinkedList<PipeChannel> queue))
                {
                    queue.Remove(this);
                }
            }
            Connected.TrySetCanceled();
            Inbox.Writer.TryComplete();
            Peer?.Inbox.Writer.TryComplete();
        }

        protected override void OnAbort()
        {
            EndSession();
        }

        protected override void OnClose(TimeSpan timeout)
        {
            EndSession();
        }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            EndSession();
            return ToApm(Task.CompletedTask, callback, state);
        }

        protected override void OnEndClose(IAsyncResult result)
        {
            EndApm(result);
        }

        public void CloseOutputSession()
        {
            Peer?.Inbox.Writer.TryComplete();
        }

        public void CloseOutputSession(TimeSpan timeout)
        {
            CloseOutputSession();
        }

        public IAsyncResult BeginCloseOutputSession(AsyncCallback callback, object state)
        {
            CloseOutputSession();
            return ToApm(Task.CompletedTask, callback, state);
        }

        public IAsyncResult BeginCloseOutputSession(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return BeginCloseOutputSession(callback, state);
        }

        public void EndCloseOutputSession(IAsyncResult result)
        {
            EndApm(result);
        }

        #endregion

        #region Output

        public void Send(Message message)
        {
            Send(message, DefaultSendTimeout);
        }

        public void Send(Message message, TimeSpan timeout)
        {
            ThrowIfDisposedOrNotOpen();
            // The timeout is ignored, and because the inbox is unbounded a send never waits; the
            // library's send can block and throws a TimeoutException. The buffered copy has no
            // size quota, unlike the library's binding, which limits received messages to
            // MaxReceivedMessageSize, 65536 bytes by default.
            if (Peer == null || !Peer.Inbox.Writer.TryWrite(message.CreateBufferedCopy(int.MaxValue).CreateMessage()))
            {
                throw new CommunicationException("The pipe session to " + Via + " has ended.");
            }
        }

        public IAsyncResult BeginSend(Message message, AsyncCallback callback, object state)
        {
            return BeginSend(message, DefaultSendTimeout, callback, state);
        }

        public IAsyncResult BeginSend(Message message, TimeSpan timeout, AsyncCallback callback, object state)
        {
            Task sent;
            try
            {
                Send(message, timeout);
                sent = Task.CompletedTask;
            }
            catch (Exception e)
            {
                sent = Task.FromException(e);
            }
            return ToApm(sent, callback, state);
        }

        public void EndSend(IAsyncResult result)
        {
            EndApm(result);
        }

        #endregion

        #region Input

        /// <summary>
        /// Waits for the next message: (false, null) when the timeout passes, (true, null) when the
        /// session has ended.
        /// </summary>
        private async Task<(bool, Message)> TryReceiveAsync(TimeSpan timeout)
        {
            using (CancellationTokenSource timer = timeout.TotalMilliseconds >= int.MaxValue ? new CancellationTokenSource() : new CancellationTokenSource(timeout))
            {
                try
                {
                    while (await Inbox.Reader.WaitToReadAsync(timer.Token).ConfigureAwait(false))
                    {
                        if (Inbox.Reader.TryRead(out Message message))
                        {
                            return (true, message);
                        }
                    }
                    return (true, null);
                }
                catch (OperationCanceledException)
                {
                    return (false, null);
                }
            }
        }

        public bool TryReceive(TimeSpan timeout, out Message message)
        {
            bool received;
            (received, message) = TryReceiveAsync(timeout).GetAwaiter().GetResult();
            return received;
        }

        public IAsyncResult BeginTryReceive(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return ToApm(TryReceiveAsync(timeout), callback, state);
        }

        public bool EndTryReceive(IAsyncResult result, out Message message)
        {
            bool received;
            (received, message) = EndApm<(bool, Message)>(result);
            return received;
        }

        public Message Receive()
        {
            return Receive(DefaultReceiveTimeout);
        }

        public Message Receive(TimeSpan timeout)
        {
            if (!TryReceive(timeout, out Message message))
            {
                throw new TimeoutException("No message arrived from " + Via + " within " + timeout + ".");
            }
            return message;
        }

        public IAsyncResult BeginReceive(AsyncCallback callback, object state)
        {
            return BeginReceive(DefaultReceiveTimeout, callback, state);
        }

        public IAsyncResult BeginReceive(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return BeginTryReceive(timeout, callback, state);
        }

        public Message EndReceive(IAsyncResult result)
        {
            if (!EndTryReceive(result, out Message message))
            {
                throw new TimeoutException("No message arrived from " + Via + ".");
            }
            return message;
        }

        public bool WaitForMessage(TimeSpan timeout)
        {
            return Inbox.Reader.WaitToReadAsync().AsTask().Wait(timeout);
        }

        public IAsyncResult BeginWaitForMessage(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return ToApm(Inbox.Reader.WaitToReadAsync().AsTask().WaitAsync(timeout), callback, state);
        }

        public bool EndWaitForMessage(IAsyncResult result)
        {
            return EndApm<bool>(result);
        }

        #endregion
    }
}
