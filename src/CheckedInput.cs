/*
 * Wraps a readable stream so that each Read first asks a cancel callback, then passes the read
 * through while keeping a running byte count against an expected length, optionally reporting a
 * percentage. Reading more than the expected length, or reaching end of input short of it, throws
 * an IOException. Length reports the expected size and Position reports the bytes counted so far.
 * Seeking, writing and setting the length all throw.
 */
using System;
using System.IO;

internal sealed class CheckedInput : Stream {
    private readonly Stream input;
    private readonly Func<bool> check;
    /// <summary>
    /// Bytes read so far; it is checked against expected after every Read.
    /// </summary>
    private long total;
    private readonly long expected;
    private readonly Action<double> progress;
    private long lastReport;

    public CheckedInput(Stream input, Func<bool> check, long expected, Action<double> progress = null) {
        this.input = input;
        this.check = check;
        this.expected = expected;
        this.progress = progress;
    }

    public override int Read(byte[] b, int o, int n) {
        if (!check()) {
            throw new IOException("Descarga cancelada.");
        }
        int bytes = input.Read(b, o, n);
        total += bytes;
        // Example with expected 100: a read that brings total to 101 throws, and so does a
        // zero-byte read at 99, since the input ended early.
        if (total > expected || (bytes == 0 && total != expected)) {
            throw new IOException("Descarga incompleta.");
        }
        // Throttled to one report per 300 ms, but the final 100% report always goes out.
        if (progress != null && (Data.Now - lastReport > 300 || total == expected)) {
            lastReport = Data.Now;
            progress(100.0 * total / expected);
        }
        return bytes;
    }

    public override bool CanRead { get { return true; } }
    public override bool CanWrite { get { return false; } }
    public override bool CanSeek { get { return false; } }
    public override long Length { get { return expected; } }
    public override long Position { get { return total; } set { throw new NotSupportedException(); } }
    public override long Seek(long x, SeekOrigin o) { throw new NotSupportedException(); }
    public override void SetLength(long n) { throw new NotSupportedException(); }
    public override void Write(byte[] b, int o, int n) { throw new NotSupportedException(); }
    public override void Flush() { }
}
