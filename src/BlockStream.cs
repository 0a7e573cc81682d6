using System;
using System.IO;
using System.Threading;

/// <summary>
/// A read-only stream over another that reads at most one block per Read and counts the bytes read.
/// </summary>
public class BlockStream : Stream
{
    private readonly Stream mStream;
    private readonly int mBlockSize;
    private long mSumReadSize;

    public BlockStream(Stream stream, int blockSize)
    {
        mStream = stream;
        mBlockSize = blockSize;
    }

    /// <summary>
    /// The bytes read so far. Another thread may read it while this stream is read.
    /// </summary>
    public long SumReadSize { get { return Interlocked.Read(ref mSumReadSize); } }

    public override bool CanRead { get { return true; } }

    public override bool CanSeek { get { return false; } }

    public override bool CanWrite { get { return false; } }

    public override long Length { get { return mStream.Length; } }

    public override long Position
    {
        get { return SumReadSize; }
        set { throw new NotSupportedException(); }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var read = mStream.Read(buffer, offset, Math.Min(count, mBlockSize));
        Interlocked.Add(ref mSumReadSize, read);
        return read;
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }
}
