/*
 * Tests the NetMQ messengers over loopback. Tether builds an instrument and computer pair that
 * bind the same port on two addresses and connect crosswise. Deliver republishes until a condition
 * holds, which covers the delay before a subscription takes effect. The tests check delivery in
 * both directions, unsubscribe by type, and recovery after an undeserializable payload. Two tests
 * need no network. One exercises SimpleListener directly, and one calls SubscriberNetMQ's dispatch
 * directly. Each networked test uses its own ports.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using NetMQ;
using NetMQ.Sockets;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using ProtoBuf;
using Xunit;

namespace Pegasus.Common.MessagingExtensions.NetMQ.Tests
{
    [ProtoContract]
    public class Sample : ITransferObject
    {
        [ProtoMember(1)]
        public string Text { get; set; }

        [ProtoMember(2)]
        public int Number { get; set; }
    }

    [ProtoContract]
    public class Other : ITransferObject
    {
        [ProtoMember(1)]
        public int Number { get; set; }
    }

    /// <summary>
    /// Plain has no ProtoContract because it is only dispatched in memory and never serialized.
    /// </summary>
    public class Plain : ITransferObject
    {
    }

    /// <summary>
    /// DerivedPlain checks that a subclass does not reach a listener registered for its base type.
    /// </summary>
    public class DerivedPlain : Plain
    {
    }

    /// <summary>
    /// Both sides on loopback: 127.0.0.1 stands for the instrument and 127.0.0.2 for the computer.
    /// </summary>
    internal sealed class Tether : IDisposable
    {
        public readonly MessengerNetMQ Instrument = new MessengerNetMQ();
        public readonly MessengerNetMQ Computer = new MessengerNetMQ();

        public Tether(int port)
        {
            Instrument.Bind($"tcp://127.0.0.1:{port}");
            Computer.Bind($"tcp://127.0.0.2:{port}");
            Instrument.Connect($"tcp://127.0.0.2:{port}");
            Computer.Connect($"tcp://127.0.0.1:{port}");
        }

        public void Run()
        {
            Instrument.RunAsync();
            Computer.RunAsync();
        }

        public void Dispose()
        {
            Instrument.Close();
            Computer.Close();
        }

        /// <summary>
        /// Publishes again until the object arrives, since a subscription takes a moment to reach
        /// the publisher.
        /// </summary>
        public static void Deliver(Action publish, Func<bool> arrived)
        {
            // The do-while always publishes at least once. SpinUntil then waits up to 100 ms per
            // round, so an arrival after 250 ms takes about three publishes.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            do
            {
                publish();
            } while (!SpinWait.SpinUntil(arrived, 100) && DateTime.UtcNow < deadline);
            // arrived is checked once more here, so an object that lands just after the deadline
            // still passes.
            Assert.True(arrived(), "not delivered within 5 seconds");
        }
    }

    public class MessagingTests
    {
        [Fact]
        public void TetheredPair_DeliversEachWay()
        {
            using var tether = new Tether(25101);
            var atInstrument = new ConcurrentQueue<Sample>();
            var atComputer = new ConcurrentQueue<Sample>();
            tether.Instrument.Subscribe(new SimpleListener<Sample>().Bind(atInstrument.Enqueue));
            tether.Computer.Subscribe(new SimpleListener<Sample>().Bind(atComputer.Enqueue));
            tether.Run();

            // Repeated publishing can enqueue several copies, so only the first one is inspected
            // below.
            Tether.Deliver(() => tether.Instrument.Publish(new Sample { Text = "up", Number = 1 }), () => !atComputer.IsEmpty);
            Tether.Deliver(() => tether.Computer.Publish(new Sample { Text = "down", Number = 2 }), () => !atInstrument.IsEmpty);

            atComputer.TryPeek(out var up);
            atInstrument.TryPeek(out var down);
            Assert.Equal(("up", 1), (up.Text, up.Number));
            Assert.Equal(("down", 2), (down.Text, down.Number));
        }

        [Fact]
        public void Unsubscribe_StopsOnlyThatType()
        {
            using var tether = new Tether(25102);
            var samples = 0;
            var lastOther = 0;
            // The listener is kept in a variable because Unsubscribe needs the same instance.
            var sampleListener = new SimpleListener<Sample>().Bind(s => Interlocked.Increment(ref samples));
            tether.Instrument.Subscribe(sampleListener);
            tether.Instrument.Subscribe(new SimpleListener<Other>().Bind(o => Volatile.Write(ref lastOther, o.Number)));
            tether.Run();
            // One Sample is delivered first so that the subscription is known to be active before
            // it is removed.
            Tether.Deliver(() => tether.Computer.Publish(new Sample()), () => Volatile.Read(ref samples) > 0);

            tether.Instrument.Unsubscribe(sampleListener);
            var before = Volatile.Read(ref samples);
            tether.Computer.Publish(new Sample());
            // Other is sent after the Sample on the same connection, so its arrival means the
            // Sample would have been handled by now.
            Tether.Deliver(() => tether.Computer.Publish(new Other { Number = 7 }), () => Volatile.Read(ref lastOther) == 7);

            Assert.Equal(before, Volatile.Read(ref samples));
        }

        [Fact]
        public void UndeserializablePayload_ReachesExceptionListener_AndLaterObjectsStillArrive()
        {
            using var tether = new Tether(25103);
            // A raw publisher on a separate port stands in for a sender that writes its own
            // frames. Tether's instrument also connects to it.
            using var rawPublisher = new PublisherSocket();
            rawPublisher.Bind("tcp://127.0.0.2:25104");
            tether.Instrument.Connect("tcp://127.0.0.2:25104");
            var errors = new ConcurrentQueue<ExceptionTO>();
            var samples = new ConcurrentQueue<Sample>();
            tether.Instrument.Subscribe(new SimpleListener<ExceptionTO>().Bind(errors.Enqueue));
            tether.Instrument.Subscribe(new SimpleListener<Sample>().Bind(samples.Enqueue));
            tether.Run();

            // Field 1 with wire type 7, which protobuf does not define.
            Tether.Deliver(() => rawPublisher.SendMoreFrame(typeof(Sample).AssemblyQualifiedName).SendFrame(new byte[] { 0x0F }), () => !errors.IsEmpty);
            // A valid Sample sent after the bad payload must still arrive, which shows that
            // receiving continues after the failure.
            Tether.Deliver(() => tether.Computer.Publish(new Sample { Number = 3 }), () => !samples.IsEmpty);

            errors.TryPeek(out var error);
            Assert.False(string.IsNullOrEmpty(error.Message));
            samples.TryPeek(out var sample);
            Assert.Equal(3, sample.Number);
        }

        [Fact]
        public void SimpleListener_ChainsClearsAndRejectsHandlers()
        {
            var runs = 0;
            Handler<Sample> handler = s => runs++;
            // Bind returns the listener, so the same handler is bound twice and one RunHandler
            // call raises runs from 0 to 2.
            var listener = new SimpleListener<Sample>().Bind(handler).Bind(handler);

            // The test expects a null object to run no handler.
            listener.RunHandler(null);
            Assert.Equal(0, runs);
            listener.RunHandler(new Sample());
            Assert.Equal(2, runs);
            listener.RemoveAllHandlers();
            listener.RunHandler(new Sample());
            Assert.Equal(2, runs);
            // Bind rejects null even when the listener has no handlers.
            Assert.Throws<ArgumentNullException>(() => listener.Bind(null));
        }

        [Fact]
        public void Subscriber_KeepsFirstListenerAndDispatchesByExactType()
        {
            // The subscriber is built with null and never run. RunHandler is called directly, so
            // no socket traffic is involved.
            var subscriber = new SubscriberNetMQ(null);
            var first = 0;
            var second = 0;
            subscriber.Subscribe(new SimpleListener<Plain>().Bind(p => first++));
            subscriber.Subscribe(new SimpleListener<Plain>().Bind(p => second++));

            subscriber.RunHandler(new Plain());
            subscriber.RunHandler(new DerivedPlain());
            subscriber.Close();

            // The result (1, 0) means the second listener for Plain was ignored and DerivedPlain
            // reached neither listener.
            Assert.Equal((1, 0), (first, second));
        }
    }
}
