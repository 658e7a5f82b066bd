/*
 * Receives two-frame messages on a NetMQ subscriber socket and hands each decoded object to the
 * one listener registered for its exact type. A listener's type name becomes both a socket
 * subscription and an entry in _filterTopics, and on receive the topic frame is checked against
 * that list before the body is decoded. Decoding or dispatch errors are caught and turned into an
 * ExceptionTO, which only reaches a listener registered for that type.
 */
using System;
using System.Collections.Generic;
using NetMQ;
using NetMQ.Sockets;
using Pegasus.Common.Contracts.Instrument.TransferObjects;

namespace Pegasus.Common.MessagingExtensions.NetMQ
{
    public class SubscriberNetMQ
    {
        private readonly List<string> _filterTopics;
        private readonly SubscriberSocket _subscriberSocket;
        private readonly Dictionary<Type, ISimpleListener> _listeners;

        public SubscriberNetMQ(NetMQPoller poller)
        {
            _filterTopics = new List<string>();
            _listeners = new Dictionary<Type, ISimpleListener>();
            _subscriberSocket = new SubscriberSocket();
            _subscriberSocket.Options.TcpKeepalive = true;
            _subscriberSocket.Options.TcpKeepaliveIdle = TimeSpan.FromSeconds(5);
            _subscriberSocket.Options.TcpKeepaliveInterval = TimeSpan.FromSeconds(1);
            _subscriberSocket.ReceiveReady += OnReceiveReady;
            // ReceiveReady only fires while the poller runs; with a null poller the socket is
            // never read here.
            poller?.Add(_subscriberSocket);
        }

        public void Subscribe(ISimpleListener simpleListener)
        {
            if (simpleListener == null)  return;
            var type = simpleListener.TypeInterestedIn;
            // Only the first listener for a type is kept, and later ones for the same type are
            // ignored.
            if (!_listeners.ContainsKey(type))
            {
                _listeners[type] = simpleListener;
                _subscriberSocket.Subscribe(type.AssemblyQualifiedName);
                _filterTopics.Add(type.AssemblyQualifiedName);
            }
        }

        public void Unsubscribe(ISimpleListener simpleListener)
        {
            if (simpleListener == null || _subscriberSocket == null) return;
            var type = simpleListener.TypeInterestedIn;
            // Matching is by type alone, so any listener for that type removes the registered one.
            if (_listeners.ContainsKey(type))
            {
                _listeners.Remove(type);
                _filterTopics.Remove(type.AssemblyQualifiedName);
                _subscriberSocket.Unsubscribe(type.AssemblyQualifiedName);
            }
        }

        public void RunHandler(ITransferObject message)
        {
            if (message == null ) return;
            var type = message.GetType();
            // Lookup uses the exact runtime type, so an object whose class derives from a listened
            // type is not dispatched.
            if(_listeners.ContainsKey(type))
            {
                _listeners[type]?.RunHandler(message);
            }
        }

        private void OnReceiveReady(object sender, NetMQSocketEventArgs e)
        {
            try
            {
                var assemblyQualifiedName = e.Socket.ReceiveFrameString();
                // Socket subscriptions match by prefix, so this exact comparison keeps out topics
                // that merely start with a subscribed name.
                if (_filterTopics.Contains(assemblyQualifiedName))
                {
                    Type t = Type.GetType(assemblyQualifiedName);
                    var message = _subscriberSocket.ReceiveFrameBytes().DeserializeFromBytesByProtoBuf(t) as ITransferObject;
                    if (message != null) RunHandler(message);
                }
            }
            catch (Exception ex)
            {
                var exceptionTo = new ExceptionTO
                {
                    Message = ex.Message,
                    StackTrace = ex.StackTrace
                };
                RunHandler(exceptionTo);
            }
        }

        public void Connect(string endpoint)
        {
            _subscriberSocket.Connect(endpoint);
        }

        public void Disconnect(string endpoint)
        {
            _subscriberSocket.Disconnect(endpoint);
        }

        public void Close()
        {
            if (_subscriberSocket != null && !_subscriberSocket.IsDisposed)
            {
                _subscriberSocket.Close();
            }
        }
    }
}
