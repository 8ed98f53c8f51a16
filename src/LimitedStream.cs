using System;
using System.IO;

/// <summary>
/// Passes on at most a fixed number of bytes of another stream and then reports the end. Disposing
/// it also disposes the input and its owner, such as the upstream response.
/// </summary>
internal sealed class LimitedStream : Stream {
    private readonly Stream input;
    private readonly IDisposable owner;
    private readonly long length;
    private long total;

    public LimitedStream(Stream input, long length, IDisposable owner) {
        this.input = input;
        this.length = length;
        this.owner = owner;
    }

    public override int Read(byte[] b, int o, int n) {
        if (total >= length) {
            return 0;
        }
        int bytes = input.Read(b, o, (int)Math.Min(n, length - total));
        total += bytes;
        return bytes;
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            input.Dispose();
            if (owner != null) {
                owner.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    public override bool CanRead { get { return true; } }
    public override bool CanWrite { get { return false; } }
    public override bool CanSeek { get { return false; } }
    public override long Length { get { return length; } }
    public override long Position { get { return total; } set { throw new NotSupportedException(); } }
    public override long Seek(long x, SeekOrigin o) { throw new NotSupportedException(); }
    public override void SetLength(long n) { throw new NotSupportedException(); }
    public override void Write(byte[] b, int o, int n) { throw new NotSupportedException(); }
    public override void Flush() { }
}
