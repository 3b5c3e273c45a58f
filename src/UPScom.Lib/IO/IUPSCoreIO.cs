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

        int Open();

        void Close();

        int ReadByte();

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
        /// Это событие, которое может вызвать ошибку с дополнительной информацией о нем.
        /// </summary>
        event EventHandler<IOErrorEventArgs> IOErrorReceived;

        /// <summary>
        /// Это событие вызвано, когда port close or open. Дополнительная информация описана в OnConnectionChangedArgs.
        /// </summary>
        event EventHandler<OnConnectionChangedArgs> ConnectionChanged;
    }
}
