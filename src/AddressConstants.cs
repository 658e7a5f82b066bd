/*
 * Fixed addresses for a tethered link between an instrument and a computer: the host addresses,
 * the HTTP service locations on each side, and the TCP endpoints used by the NetMQ messaging
 * classes.
 */
namespace Pegasus.Common.MessagingExtensions.NetMQ
{
    public class AddressConstants
    {
        public const string TetheredInstrumentIpAddress = "169.254.153.1";
        public const string TetheredComputerIpAddress = "169.254.153.2";

        public const string LocalFrontEndLocation = "http://169.254.153.1:1500";
        public const string LocalBackEndLocation = "http://169.254.153.1:1337";
        public const string PcBackEndLocation = "http://169.254.153.2:40527";

        public const string InstrumentEndPoint = "tcp://169.254.153.1:2020";
        public const string ComputerEndPoint = "tcp://169.254.153.2:2020";
    }
}
