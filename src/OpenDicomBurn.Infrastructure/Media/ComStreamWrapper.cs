using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace OpenDicomBurn.Infrastructure.Media;

/// <summary>
/// Presents a readable .NET stream as the COM <see cref="IStream"/> that IMAPI2's Write takes. The
/// source is read-only: writing, resizing and locking report STG_E_ACCESSDENIED or
/// STG_E_INVALIDFUNCTION, as the interface requires.
/// </summary>
internal sealed class ComStreamWrapper : IStream
{
    private const int StgEInvalidFunction = unchecked((int)0x80030001);
    private const int StgEAccessDenied = unchecked((int)0x80030005);
    private const int ENotImpl = unchecked((int)0x80004001);
    private const int StgTyStream = 2;

    private readonly Stream _stream;

    public ComStreamWrapper(Stream stream)
    {
        _stream = stream;
    }

    public void Read(byte[] pv, int cb, IntPtr pcbRead)
    {
        // A short read is allowed; the count actually read goes back through pcbRead.
        int read = _stream.Read(pv, 0, cb);
        if (pcbRead != IntPtr.Zero)
        {
            Marshal.WriteInt32(pcbRead, read);
        }
    }

    public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
    {
        // STREAM_SEEK_SET, _CUR and _END are 0, 1 and 2, the same values as SeekOrigin.
        long position = _stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
        if (plibNewPosition != IntPtr.Zero)
        {
            Marshal.WriteInt64(plibNewPosition, position);
        }
    }

    public void Stat(out STATSTG pstatstg, int grfStatFlag)
    {
        pstatstg = new STATSTG { type = StgTyStream, cbSize = _stream.Length, grfMode = 0 };
    }

    public void Write(byte[] pv, int cb, IntPtr pcbWritten) => throw new COMException("The stream is read-only.", StgEAccessDenied);

    public void SetSize(long libNewSize) => throw new COMException("The stream is read-only.", StgEAccessDenied);

    public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new COMException("CopyTo is not supported.", ENotImpl);

    public void Commit(int grfCommitFlags)
    {
        // Nothing is ever written, so there is nothing to commit.
    }

    public void Revert()
    {
        // Nothing is ever written, so there is nothing to revert.
    }

    public void LockRegion(long libOffset, long cb, int dwLockType) => throw new COMException("Locking is not supported.", StgEInvalidFunction);

    public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new COMException("Locking is not supported.", StgEInvalidFunction);

    public void Clone(out IStream ppstm) => throw new COMException("Clone is not supported.", ENotImpl);
}
