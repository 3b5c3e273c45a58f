using System;
using System.Threading.Tasks;

namespace UPScom.Lib.IO
{
    /// <summary>
    /// Interface describes basic operation with statefull IO media, included IO buffering, Async, Events.
    /// </summary>
    public interface IUPSCoreIO
    {
        /// <summary>
        /// Return true if IO port are opened, started.
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// Failure comes back as the return value; SerialPortManager returns 0 on success and -1 on
        /// failure.
        /// </summary>
        int Open();

        void Close();

        /// <summary>
        /// SerialPortManager returns the byte as 0 to 255, or -1 when nothing was read or the read
        /// failed.
        /// </summary>
        int ReadByte();

        /// <summary>
        /// The number returned can be smaller than count.
        /// </summary>
        int ReadBytes(byte[] buffer, int count);

        int ReadBytes(Span<byte> buffer);

        Task<int> ReadBytesAsync(byte[] buffer, int count);

        Task<int> ReadBytesAsync(byte[] buffer, int count, CancellationToken cancellationToken);

        Task<int> ReadBytesAsync(Memory<byte> buffer, CancellationToken cancellationToken);

        void WriteByte(byte value);

        void WriteBytes(byte[] buffer, int count);

        void WriteBytes(ReadOnlySpan<byte> buffer);

        Task WriteBytesAsync(byte[] buffer, int count);

        Task WriteBytesAsync(byte[] buffer, int count, CancellationToken cancellationToken);

        Task WriteBytesAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken);


        /// <summary>
        /// Raised on an IO error, with the error and its time in IOErrorEventArgs.
        /// </summary>
        event EventHandler<IOErrorEventArgs> IOErrorReceived;

        /// <summary>
        /// Raised when the port is closed or opened; OnConnectionChangedArgs tells which.
        /// </summary>
        event EventHandler<OnConnectionChangedArgs> ConnectionChanged;
    }
}
