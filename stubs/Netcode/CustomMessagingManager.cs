// Stand-in for Unity.Netcode (CustomMessagingManager): named messages in one process. A message is
// handed at once to the local handler when the local peer is among its targets (a host receives its
// own broadcast); what goes to any other peer waits in the Outbox for the host's driver, which can
// hand it to the handlers as that peer would receive it (Deliver / Receive).
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }

    /// <summary>Stand-in only: one named message sent to peers other than the local one.</summary>
    public sealed class OutboxMessage
    {
        public string Name { get; internal set; }
        public ulong Sender { get; internal set; }

        /// <summary>The peers it was sent to (the local peer left out: it had it at once).</summary>
        public ulong[] Targets { get; internal set; }

        /// <summary>The payload as written.</summary>
        public byte[] Data { get; internal set; }

        public bool IsFor(ulong clientId)
        {
            return Array.IndexOf(Targets, clientId) >= 0;
        }

        public override string ToString()
        {
            return Name + " from " + Sender + " to [" + string.Join(", ", Targets) + "], " + Data.Length + " bytes";
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly List<OutboxMessage> outbox = new List<OutboxMessage>();
        private readonly List<Exception> handlerErrors = new List<Exception>();

        // Set when the NetworkManager shuts down: this instance then sends nothing more.
        internal bool Closed;

        internal CustomMessagingManager(NetworkManager manager)
        {
            this.manager = manager;
        }

        /// <summary>Stand-in only: messages waiting for other peers, oldest first.</summary>
        public IReadOnlyList<OutboxMessage> Outbox
        {
            get { return outbox.AsReadOnly(); }
        }

        /// <summary>Stand-in only: returns the waiting messages and empties the outbox.</summary>
        public List<OutboxMessage> TakeOutbox()
        {
            List<OutboxMessage> taken = new List<OutboxMessage>(outbox);
            outbox.Clear();
            return taken;
        }

        /// <summary>Stand-in only: exceptions thrown by handlers (each is also written to the console).</summary>
        public IReadOnlyList<Exception> HandlerErrors
        {
            get { return handlerErrors.AsReadOnly(); }
        }

        /// <summary>Stand-in only: the names that have a handler.</summary>
        public ICollection<string> HandlerNames
        {
            get { return new List<string>(handlers.Keys); }
        }

        /// <summary>Registers the handler for a name; a later registration for the same name replaces it.</summary>
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            if (name == null) throw new ArgumentNullException("name");
            handlers[name] = callback;
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            Send(messageName, new[] { clientId }, messageStream);
        }

        /// <summary>
        /// The server sends to every connected client (a host is one of them). It reads the
        /// connected clients, so on a client it throws.
        /// </summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            Send(messageName, new List<ulong>(manager.ConnectedClientsIds).ToArray(), messageStream);
        }

        private void Send(string messageName, ulong[] targets, FastBufferWriter messageStream)
        {
            if (messageName == null) throw new ArgumentNullException("messageName");
            if (Closed || !manager.IsListening)
                throw new InvalidOperationException("Netcode stand-in: cannot send \"" + messageName + "\": the NetworkManager is not listening.");
            byte[] data = messageStream.ToArray();
            ulong self = manager.LocalClientId;
            // The local peer is a target of a message to itself and, as a host, of its own broadcast
            // (a server that is not also a client is not among its connected clients).
            bool toSelf = false;
            List<ulong> others = new List<ulong>();
            foreach (ulong target in targets)
            {
                if (target == self) toSelf = true;
                else if (!others.Contains(target)) others.Add(target);
            }
            if (others.Count > 0)
            {
                outbox.Add(new OutboxMessage
                {
                    Name = messageName,
                    Sender = self,
                    Targets = others.ToArray(),
                    Data = data,
                });
            }
            if (toSelf) Receive(messageName, self, data);
        }

        /// <summary>
        /// Stand-in only: hands a message to the local handler as if it came from senderClientId.
        /// False when no handler has that name (the message is dropped, as over the network).
        /// </summary>
        public bool Receive(string name, ulong senderClientId, byte[] data)
        {
            HandleNamedMessageDelegate handler;
            if (name == null || !handlers.TryGetValue(name, out handler) || handler == null) return false;
            FastBufferReader reader = new FastBufferReader(data ?? new byte[0], Allocator.Temp);
            try
            {
                handler(senderClientId, reader);
            }
            catch (Exception e)
            {
                // Over the network a failing handler does not reach back to the sender; it is
                // recorded and written out.
                handlerErrors.Add(e);
                Console.Error.WriteLine("[Netcode] handler for \"" + name + "\" threw: " + e);
            }
            finally
            {
                reader.Dispose();
            }
            return true;
        }

        /// <summary>Stand-in only: hands a message from another manager's outbox to this one's handlers.</summary>
        public bool Deliver(OutboxMessage message)
        {
            if (message == null) throw new ArgumentNullException("message");
            return Receive(message.Name, message.Sender, message.Data);
        }
    }
}
