/*
 * Write cuts the input into 64 KiB blocks and stores each as a record: a 16-byte IV from
 * Data.Bytes, the AES ciphertext, and a 32-byte HMAC tag over the block index, IV and ciphertext.
 * Both directions derive the cipher and MAC keys from the key and context in the same way. A
 * reader therefore needs the same key, the same context and the exact plain length that was
 * written. Record offsets follow from that length, so Seek needs no index, and Read authenticates
 * each block before decrypting it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// A downloaded track kept on disk in 64 KiB plain blocks, each encrypted with AES and
/// authenticated with HMAC-SHA256 under keys derived from the seed and the context. Reading
/// decrypts only the blocks a request touches.
/// </summary>
internal sealed class EncryptedAudio : Stream {
    /// <summary>
    /// Only the last block of a file may hold fewer plain bytes than this.
    /// </summary>
    private const int BlockSize = 64 * 1024;
    /// <summary>
    /// TagSize is the HMAC-SHA256 output length.
    /// </summary>
    private const int IvSize = 16, TagSize = 32;
    private readonly FileStream file;
    private readonly byte[] cipherKey, macKey;
    private readonly long length;
    private readonly Func<bool> check;
    private long position;
    /// <summary>
    /// No block has index -1, so -1 means nothing is cached yet.
    /// </summary>
    private long cachedIndex = -1;
    private byte[] cached;

    /// <summary>
    /// The file does not store the plain length, so the caller must pass the value that was
    /// written.
    /// </summary>
    public EncryptedAudio(string path, byte[] key, string context, long length, Func<bool> check) {
        this.length = length;
        this.check = check;
        // Different labels give independent cipher and MAC keys from one key.
        cipherKey = Derive(key, "cifrado:" + context);
        macKey = Derive(key, "firma:" + context);
        file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Only the size is checked here. Authentication happens block by block as they are read.
        if (length < 0 || file.Length != StoredSize(length)) {
            file.Dispose();
            throw new IOException("El archivo descargado no coincide con su tamaño.");
        }
    }

    public static void Write(string path, Stream input, byte[] key, string context) {
        byte[] cipherKey = Derive(key, "cifrado:" + context), macKey = Derive(key, "firma:" + context);
        byte[] block = new byte[BlockSize];
        using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write)) {
            for (long index = 0; ; index++) {
                int filled = 0, bytes;
                // A single Read may return fewer bytes than asked, so the loop keeps reading until
                // the block is full or the input ends.
                while (filled < BlockSize && (bytes = input.Read(block, filled, BlockSize - filled)) > 0) {
                    filled += bytes;
                }
                // If the input ends exactly on a block boundary, the next pass reads nothing and
                // stops here, so no empty record is written. Empty input gives an empty file,
                // which matches StoredSize(0) = 0.
                if (filled == 0) {
                    break;
                }
                byte[] iv = Data.Bytes(IvSize), sealedBlock;
                using (Aes aes = Aes.Create())
                using (ICryptoTransform encryptor = aes.CreateEncryptor(cipherKey, iv)) {
                    sealedBlock = encryptor.TransformFinalBlock(block, 0, filled);
                }
                output.Write(iv, 0, IvSize);
                output.Write(sealedBlock, 0, sealedBlock.Length);
                output.Write(Tag(macKey, index, iv, sealedBlock), 0, TagSize);
                // A short block can only come from the end of the input.
                if (filled < BlockSize) {
                    break;
                }
            }
        }
    }

    private static byte[] Derive(byte[] key, string purpose) {
        using (HMACSHA256 hmac = new HMACSHA256(key)) {
            return hmac.ComputeHash(Encoding.UTF8.GetBytes(purpose));
        }
    }

    // The block index is part of the tag, so blocks cannot be swapped or moved.
    private static byte[] Tag(byte[] macKey, long index, byte[] iv, byte[] sealedBlock) {
        using (HMACSHA256 hmac = new HMACSHA256(macKey)) {
            byte[] prefix = BitConverter.GetBytes(index).Concat(iv).ToArray();
            hmac.TransformBlock(prefix, 0, prefix.Length, null, 0);
            hmac.TransformFinalBlock(sealedBlock, 0, sealedBlock.Length);
            return hmac.Hash;
        }
    }

    // PKCS7 padding always adds 1 to 16 bytes, so a block of n plain bytes seals to n / 16 * 16 + 16.
    private static long Sealed(long plain) {
        // For example, a full block gives 16 + 65536 + 16 + 32 = 65600, and 100 plain bytes give
        // 16 + 96 + 16 + 32 = 160.
        return IvSize + plain / 16 * 16 + 16 + TagSize;
    }

    private static long StoredSize(long plain) {
        // For example, 150000 plain bytes are 2 full blocks plus 18928 bytes, so the size is 2 ×
        // 65600 + (16 + 18944 + 32) = 150192.
        long full = plain / BlockSize, rest = plain % BlockSize;
        return full * Sealed(BlockSize) + (rest > 0 ? Sealed(rest) : 0);
    }

    private byte[] Block(long index) {
        if (index == cachedIndex) {
            return cached;
        }
        // Callers keep index × BlockSize below length, so this is positive and is short only for
        // the last block.
        int plain = (int)Math.Min(BlockSize, length - index * BlockSize);
        byte[] stored = new byte[Sealed(plain)];
        // Every record before this one is full size, so it starts at index × 65600.
        file.Position = index * Sealed(BlockSize);
        int filled = 0, bytes;
        while (filled < stored.Length && (bytes = file.Read(stored, filled, stored.Length - filled)) > 0) {
            filled += bytes;
        }
        byte[] iv = stored.Take(IvSize).ToArray(), sealedBlock = stored.Skip(IvSize).Take(stored.Length - IvSize - TagSize).ToArray();
        byte[] expected = Tag(macKey, index, iv, sealedBlock);
        // A short read counts as a mismatch in the same way as a wrong tag. The loop compares all
        // 32 bytes without stopping at the first difference.
        int difference = filled ^ stored.Length;
        for (int i = 0; i < TagSize; i++) {
            difference |= expected[i] ^ stored[stored.Length - TagSize + i];
        }
        if (difference != 0) {
            throw new CryptographicException("El archivo descargado está dañado o pertenece a otra cuenta.");
        }
        using (Aes aes = Aes.Create())
        using (ICryptoTransform decryptor = aes.CreateDecryptor(cipherKey, iv)) {
            // The cache is replaced only after the tag has matched.
            cached = decryptor.TransformFinalBlock(sealedBlock, 0, sealedBlock.Length);
        }
        cachedIndex = index;
        return cached;
    }

    public override int Read(byte[] b, int o, int n) {
        // The authorisation check runs on every call, even one that will return no bytes.
        if (!check()) {
            throw new IOException("La autorización de Música no está vigente.");
        }
        int total = 0;
        // The request is filled across block boundaries until it is complete or the end is reached.
        while (total < n && position < length) {
            byte[] block = Block(position / BlockSize);
            // The copy is limited to the rest of the current block, so the loop moves on to the
            // next block for the remainder.
            int offset = (int)(position % BlockSize), bytes = Math.Min(n - total, block.Length - offset);
            Buffer.BlockCopy(block, offset, b, o + total, bytes);
            total += bytes;
            position += bytes;
        }
        return total;
    }

    public override long Seek(long x, SeekOrigin o) {
        // A target past the end is accepted, and Read then returns 0 because position is not below
        // length.
        long target = o == SeekOrigin.Begin ? x : o == SeekOrigin.Current ? position + x : length + x;
        if (target < 0) {
            throw new IOException("Posición fuera del archivo.");
        }
        position = target;
        return position;
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            file.Dispose();
        }
        base.Dispose(disposing);
    }

    public override bool CanRead { get { return true; } }
    public override bool CanWrite { get { return false; } }
    public override bool CanSeek { get { return true; } }
    public override long Length { get { return length; } }
    /// <summary>
    /// Setting Position goes through Seek, so a negative value throws.
    /// </summary>
    public override long Position { get { return position; } set { Seek(value, SeekOrigin.Begin); } }
    public override void SetLength(long n) { throw new NotSupportedException(); }
    public override void Write(byte[] b, int o, int n) { throw new NotSupportedException(); }
    public override void Flush() { }
}
