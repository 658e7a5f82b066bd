namespace Pegasus.Common.Contracts.Instrument.TransferObjects
{
    /// <summary>
    /// Marks an object that travels between the instrument and the tethered computer.
    /// </summary>
    public interface ITransferObject
    {
    }
}
