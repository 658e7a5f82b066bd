/*
 * Runs two messengers in one process as a tethered pair, where each binds its own endpoint,
 * connects to the other's and subscribes a Reading listener that records values in its own set.
 * Endpoints come from the first two arguments, or from AddressConstants when an argument is
 * missing. Both sides republish their readings until both sets are full or five seconds pass.
 * Print, running from the listeners, and Has, running from the main loop, share the sets under a
 * lock. The exit code is 0 when both sets are complete and 1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.MessagingExtensions.NetMQ;
using ProtoBuf;

namespace Example
{
    [ProtoContract]
    public class Reading : ITransferObject
    {
        [ProtoMember(1)]
        public string From { get; set; }

        [ProtoMember(2)]
        public int Value { get; set; }
    }

    /// <summary>
    /// The instrument side and the computer side exchanging readings. Arguments: the instrument's
    /// endpoint, then the computer's; each side binds its own and connects to the other's.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Has compares each set's size to this value, so a side is done once it holds three
        /// distinct values.
        /// </summary>
        private const int Count = 3;

        public static int Main(string[] args)
        {
            var instrumentEndPoint = args.Length > 0 ? args[0] : AddressConstants.InstrumentEndPoint;
            var computerEndPoint = args.Length > 1 ? args[1] : AddressConstants.ComputerEndPoint;
            var instrument = new MessengerNetMQ();
            var computer = new MessengerNetMQ();
            // Each set is handed to one listener and is also read by Has, so it is only touched
            // under its own lock.
            var atInstrument = new HashSet<int>();
            var atComputer = new HashSet<int>();
            try
            {
                instrument.Bind(instrumentEndPoint);
                computer.Bind(computerEndPoint);
                instrument.Connect(computerEndPoint);
                computer.Connect(instrumentEndPoint);
                instrument.Subscribe(new SimpleListener<Reading>().Bind(r => Print("instrument", atInstrument, r)));
                computer.Subscribe(new SimpleListener<Reading>().Bind(r => Print("computer", atComputer, r)));
                instrument.RunAsync();
                computer.RunAsync();

                // A subscription takes a moment to reach the publisher, so the readings are sent
                // again until both sides have them all or five seconds pass.
                var deadline = DateTime.UtcNow.AddSeconds(5);
                while (!(Has(atInstrument) && Has(atComputer)) && DateTime.UtcNow < deadline)
                {
                    for (var value = 1; value <= Count; value++)
                    {
                        // The two sides send different ranges: the instrument sends 1 to 3 and the
                        // computer sends 101 to 103.
                        instrument.Publish(new Reading { From = "instrument", Value = value });
                        computer.Publish(new Reading { From = "computer", Value = 100 + value });
                    }
                    Thread.Sleep(100);
                }
            }
            finally
            {
                // These calls sit in finally, so both messengers are closed even if Bind, Connect
                // or Subscribe throws.
                instrument.Close();
                computer.Close();
            }
            if (Has(atInstrument) && Has(atComputer))
                return 0;
            Console.Error.WriteLine("Not every reading arrived within five seconds.");
            return 1;
        }

        private static void Print(string side, HashSet<int> received, Reading reading)
        {
            lock (received)
            {
                // Add returns false for a value already seen, so a resent reading is printed only
                // once.
                if (received.Add(reading.Value))
                    Console.WriteLine($"{side} received from {reading.From}: {reading.Value}");
            }
        }

        private static bool Has(HashSet<int> received)
        {
            lock (received)
            {
                return received.Count == Count;
            }
        }
    }
}
