using ProtoBuf;

namespace Pegasus.Common.Contracts.Instrument.TransferObjects
{
    /// <summary>
    /// Carries a receive or deserialization failure to the listener subscribed to this type.
    /// </summary>
    [ProtoContract]
    public class ExceptionTO : ITransferObject
    {
        [ProtoMember(1)]
        public string Message { get; set; }

        [ProtoMember(2)]
        public string StackTrace { get; set; }
    }
}
