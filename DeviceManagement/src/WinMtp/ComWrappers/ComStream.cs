/*
 * Wraps a COM IStream as a forward-only .NET Stream that is either read-only or write-only, as
 * chosen at construction. Read and Write pass straight to the COM calls, which report byte counts
 * through a small block of unmanaged memory. Seeking, Position and SetLength always throw.
 * Disposal commits a write stream, raises Disposed, releases the COM object and then reports any
 * commit failure. ObjectId reads the stream's name through Stat and turns it into an integer id
 * with MtpNode.GetIntegerId.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DeviceManagement.WinMtp.ComWrappers
{
   internal class ComStream : Stream
   {
      public override bool CanRead => !_isWriteStream;
      public override bool CanSeek => false;
      public override bool CanWrite => _isWriteStream;
      /// <summary>
      /// Length is known only when it was passed to the constructor; otherwise reading it throws
      /// NotSupportedException.
      /// </summary>
      public override long Length => _length ?? throw new NotSupportedException();

      public override long Position
      {
         get => throw new NotSupportedException();
         set => throw new NotSupportedException();
      }

      private readonly IStream _comStream;

      private readonly bool _isWriteStream;
      private readonly uint? _length;
      private bool _isDisposed;

      public ComStream(IStream stream, bool isWriteStream = false, uint? length = null)
      {
         _comStream = stream;
         _isWriteStream = isWriteStream;
         _length = length;
      }

      public event Action Disposed;

      /// <summary>
      /// Queries the COM stream again on every access; the id is not cached.
      /// </summary>
      public uint? ObjectId => GetCreatedObjectId();

      /// <summary>
      /// Stat with flag 0 asks for the name to be filled in; a blank name, or any exception from
      /// Stat or the id conversion, yields null.
      /// </summary>
      public uint? GetCreatedObjectId()
      {
         try
         {
            _comStream.Stat(out STATSTG stat, 0);
            if (!string.IsNullOrWhiteSpace(stat.pwcsName))
            {
               return DeviceManagement.Mtp.MtpNode.GetIntegerId(stat.pwcsName);
            }
         }
         catch { }
         return null;
      }

      public override void Flush() => _comStream.Commit(0);

      public override int Read(byte[] buffer, int offset, int count)
      {
         if (offset < 0 || count < 0 || offset + count > buffer.Length)
         {
            throw new ArgumentOutOfRangeException();
         }

         // With offset 0 the COM call reads straight into the caller's buffer; otherwise it reads
         // into a count-sized scratch array and copies the bytes read to buffer at offset, e.g.
         // offset 10, count 4 and 3 bytes read fill buffer[10..12].
         byte[] tempBuffer = buffer;
         if (offset > 0)
         {
            tempBuffer = new byte[count];
         }

         // Receives the number of bytes the COM Read actually delivered; it is freed in finally
         // even if Read throws.
         IntPtr tempOut = Marshal.AllocCoTaskMem(4);
         try
         {
            _comStream.Read(tempBuffer, count, tempOut);
            int ret = Marshal.ReadInt32(tempOut);

            if (offset > 0)
            {
               Array.Copy(tempBuffer, 0, buffer, offset, ret);
            }

            return ret;
         }
         finally
         {
            Marshal.FreeCoTaskMem(tempOut);
         }
      }

      public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

      public override void SetLength(long value) => throw new NotSupportedException();

      public override void Write(byte[] buffer, int offset, int count)
      {
         if (offset != 0)
         {
            throw new NotImplementedException();
         }

         // Holds the written-byte count that the COM Write reports; it is freed without being
         // read.
         IntPtr tempOut = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
         try
         {
            _comStream.Write(buffer, count, tempOut);
         }
         finally
         {
            Marshal.FreeHGlobal(tempOut);
         }
      }

      protected override void Dispose(bool disposing)
      {
         Exception commitError = null;
         // The flag ensures the commit, the Disposed event and the COM release happen once even if
         // Dispose is called again.
         if (!_isDisposed)
         {
            _isDisposed = true;
            // Commit before release so buffered writes reach the device; a failing commit is
            // reported after disposal has completed.
            if (_isWriteStream)
            {
               try { Flush(); }
               catch (Exception e) { commitError = e; }
            }
            Disposed?.Invoke();
            // Clearing the handlers after raising them drops the references this stream held to
            // subscribers.
            Disposed = null;
            // After this the COM stream must not be used through this object.
            Marshal.ReleaseComObject(_comStream);
         }
         base.Dispose(disposing);
         if (commitError != null)
         {
            throw new IOException("The written object could not be committed to the device.", commitError);
         }
      }
   }
}
