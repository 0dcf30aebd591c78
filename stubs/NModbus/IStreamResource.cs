/*
 * Stand-in for NModbus.IO.IStreamResource (NModbus is not served by the registry): the byte
 * stream a Modbus master talks over, with the members MelriDor calls.
 */
namespace NModbus.IO;

public interface IStreamResource : IDisposable
{
    int InfiniteTimeout { get; }
    int ReadTimeout { get; set; }
    int WriteTimeout { get; set; }
    void DiscardInBuffer();
    int Read(byte[] buffer, int offset, int count);
    void Write(byte[] buffer, int offset, int count);
}
