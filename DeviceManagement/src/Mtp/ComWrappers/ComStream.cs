using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using DeviceManagement.Mtp.Util;

namespace DeviceManagement.Mtp.ComWrappers
{
  /// <summary>
  /// Adapts a WPD COM IStream to a .NET Stream. Position is unsupported, so the stream reports that
  /// it cannot seek, and Length is available only when a length was supplied.
  /// </summary>
  internal class ComStream : Stream
  {
    private readonly IStream _comStream;
    private readonly uint? _length;
    private readonly bool _isWriteStream;
    private bool _isDisposed;

    public ComStream(
      PortableDeviceApiLib.IStream stream,
      bool isWriteStream = false,
      uint? length = null)
    {
      _comStream = (IStream) stream ?? throw new ArgumentNullException(nameof(stream));
      _isWriteStream = isWriteStream;
      _length = length;
    }

    public event Action Disposed;

    public override bool CanRead => true;

    public override bool CanSeek => false;

    public override bool CanWrite => true;

    public override long Length => _length ?? throw new NotSupportedException();

    public override long Position {
      get => throw new NotSupportedException();
      set => throw new NotSupportedException();
    }

    /// <summary>
    /// After a write stream has been committed, Stat reports the new object's id as its name.
    /// Returns null if Stat fails or the name is blank.
    /// </summary>
    public uint? GetCreatedObjectId()
    {
      try {
        _comStream.Stat(out STATSTG statstg, 0);
        if (!string.IsNullOrWhiteSpace(statstg.pwcsName)) {
          return MtpUtil.ToIntegerId(statstg.pwcsName);
        }
      }
      catch {
      }

      return null;
    }

    public override void Flush()
    {
      _comStream.Commit(0);
    }

    /// <summary>
    /// COM Read always writes from index 0 of the array. A non-zero offset therefore reads into a
    /// temporary buffer and then copies the bytes read into place. Returns 0 at end of stream.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
      if (offset < 0 || count < 0 || offset + count > buffer.Length) {
        throw new ArgumentOutOfRangeException();
      }

      var tempBuffer = buffer;
      if (offset > 0) {
        tempBuffer = new byte[count];
      }

      // Four bytes to receive the byte count, which COM writes as a 32-bit value.
      var pcbRead = Marshal.AllocCoTaskMem(4);
      try {
        _comStream.Read(tempBuffer, count, pcbRead);
        int read = Marshal.ReadInt32(pcbRead);

        if (offset > 0) {
          Array.Copy(tempBuffer, 0, buffer, offset, read);
        }

        return read;
      }
      finally {
        Marshal.FreeCoTaskMem(pcbRead);
      }
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      // Eight bytes to receive the new 64-bit position. SeekOrigin values match the COM
      // STREAM_SEEK values, so the cast holds.
      var pos = Marshal.AllocCoTaskMem(8);
      try {
        _comStream.Seek(offset, (int) origin, pos);
        return Marshal.ReadInt64(pos);
      }
      finally {
        Marshal.FreeCoTaskMem(pos);
      }
    }

    public override void SetLength(long value)
    {
      throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      if (offset != 0) {
        // We don't currently support a non-zero offset.
        throw new NotImplementedException();
      }

      IntPtr pcbWritten = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
      try {
        _comStream.Write(buffer, count, pcbWritten);
      }
      finally {
        Marshal.FreeHGlobal(pcbWritten);
      }
    }

    protected override void Dispose(bool disposing)
    {
      // Guarded so that the COM object is released only once. Subscribers to Disposed are notified
      // once and then cleared.
      Exception commitError = null;
      if (!_isDisposed) {
        _isDisposed = true;
        /*
         * If the stream is a write stream, then the object is not actually written
         * to the storage until the stream is committed.
         */
        if (_isWriteStream) {
          try {
            Flush();
          }
          catch (Exception e) {
            // Reported once the stream is released, so the caller learns the object was not written.
            commitError = e;
          }
        }

        Disposed?.Invoke();
        Disposed = null;
        Marshal.ReleaseComObject(_comStream);
      }

      base.Dispose(disposing);
      if (commitError != null) {
        throw new IOException("The written object could not be committed to the device.", commitError);
      }
    }
  }
}
