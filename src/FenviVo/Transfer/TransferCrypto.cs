/*
 * Encrypts a stream with AES-256-GCM into a framed format, and decrypts that format back into a
 * file while hashing the recovered plaintext with SHA-256. EncryptStreamAsync writes a 9-byte
 * header: the 4-byte magic, the version byte and the little-endian chunk size. It then writes one
 * frame per input read and a zero-length end frame. DecryptStreamToFileAsync checks that header
 * and reads frames until it meets the zero length, with the header's chunk size bounding every
 * frame it accepts. ReadExactAsync and ReadByteAsync provide the reads that must fill their buffer
 * or throw.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace FenviVo.Transfer
{
    public static class TransferCrypto
    {
        // Output:
        // magic=NTR1 + version=1 + chunkSize(int32)
        // then repeated: frames:
        //   plainLen(int32) + nonce(12) + tag(16) + cipher(plainLen)
        // frame plainLen==0 finalizes.
        private static readonly byte[] Magic = new byte[] { (byte)'N', (byte)'T', (byte)'R', (byte)'1' };
        private const byte Version = 1;

        private const int NonceSize = 12; // AES-GCM standard nonce size
        private const int TagSize = 16;   // 128-bit tag
        private const int DefaultChunkSize = TransferConstants.ChunkSize;

        public static async Task EncryptStreamAsync(
            Stream input,
            Stream output,
            byte[] key32,
            int chunkSize = DefaultChunkSize,
            CancellationToken ct = default)
        {
            if (key32 == null || key32.Length != 32)
                throw new ArgumentException("Key deve ter 32 bytes (AES-256).", nameof(key32));
            // Capped at 4 MiB, the same bound DecryptStreamToFileAsync applies to the header, so
            // any stream written here passes that check.
            if (chunkSize <= 0 || chunkSize > 4 * 1024 * 1024)
                throw new ArgumentOutOfRangeException(nameof(chunkSize));

            // header
            await output.WriteAsync(Magic, ct);
            await output.WriteAsync(new[] { Version }, ct);

            byte[] chunkLen = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(chunkLen, chunkSize);
            await output.WriteAsync(chunkLen, ct);

            using var aes = new AesGcm(key32, TagSize);
            // Rented arrays may be longer than chunkSize, so every use slices them. Both are
            // cleared on return because they held plaintext and ciphertext.
            var plainBuf = ArrayPool<byte>.Shared.Rent(chunkSize);
            var cipherBuf = ArrayPool<byte>.Shared.Rent(chunkSize);

            byte[] nonce = new byte[NonceSize];
            byte[] tag = new byte[TagSize];

            try
            {
                // Fills the last 4 nonce bytes and rises by one per frame, so frames 0, 1 and 2
                // carry 0, 1 and 2 there after the 8 random bytes.
                uint counter = 0;

                while (true)
                {
                    ct.ThrowIfCancellationRequested();

                    // A read may return fewer than chunkSize bytes, and each read becomes its own
                    // frame of that length. Example: with chunkSize 65536 and a 150000-byte input
                    // read in full chunks, the frames hold 65536, 65536 and 18928 bytes. The
                    // output is then 9 + 3 × 32 + 150000 + 4 = 150109 bytes.
                    int read = await input.ReadAsync(plainBuf.AsMemory(0, chunkSize), ct);
                    if (read <= 0) break;

                    // 12-byte nonce: 8 bytes random + 4 bytes counter
                    RandomNumberGenerator.Fill(nonce.AsSpan(0, 8));
                    BinaryPrimitives.WriteUInt32LittleEndian(nonce.AsSpan(8, 4), counter++);

                    Array.Clear(tag);

                    aes.Encrypt(
                        nonce,
                        plainBuf.AsSpan(0, read),
                        cipherBuf.AsSpan(0, read),
                        tag);

                    // Frame order is length, nonce, tag, ciphertext, the order in which the reader
                    // consumes them.
                    var header = new byte[4];
                    BinaryPrimitives.WriteInt32LittleEndian(header, read);

                    await output.WriteAsync(header, ct);
                    await output.WriteAsync(nonce, ct);
                    await output.WriteAsync(tag, ct);

                    // write ciphertext slice
                    await output.WriteAsync(cipherBuf.AsMemory(0, read), ct);
                }

                // end marker: plainLen == 0
                var end = new byte[4];
                // A bare zero length with no nonce or tag ends the reader's loop. An empty input
                // yields only the header and this marker.
                BinaryPrimitives.WriteInt32LittleEndian(end, 0);
                await output.WriteAsync(end, ct);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(plainBuf, clearArray: true);
                ArrayPool<byte>.Shared.Return(cipherBuf, clearArray: true);
            }
        }

        /// <summary>
        /// Holds the lowercase hex SHA-256 of the plaintext written and the count of plaintext
        /// bytes.
        /// </summary>
        public sealed record DecryptResult(string Sha256Hex, long WrittenBytes);

        public static async Task<DecryptResult> DecryptStreamToFileAsync(
            Stream input,
            string outFilePath,
            byte[] key32,
            long maxPlainBytes,
            CancellationToken ct = default)
        {
            if (key32 == null || key32.Length != 32)
                throw new ArgumentException("Key deve ter 32 bytes (AES-256).", nameof(key32));

            // A bare file name has no directory part, so the current directory is used.
            Directory.CreateDirectory(Path.GetDirectoryName(outFilePath) ?? ".");

            // read header
            var magic = new byte[4];
            // Header fields are read in the order the writer emits them: 4 magic bytes, 1 version
            // byte, then a 4-byte chunk size.
            await ReadExactAsync(input, magic, ct);
            for (int i = 0; i < 4; i++)
                if (magic[i] != Magic[i]) throw new InvalidDataException("Formato inválido (magic).");

            var ver = await ReadByteAsync(input, ct);
            if (ver != Version) throw new InvalidDataException("Formato inválido (version).");

            var chunk4 = new byte[4];
            await ReadExactAsync(input, chunk4, ct);
            int chunkSize = BinaryPrimitives.ReadInt32LittleEndian(chunk4);
            if (chunkSize <= 0 || chunkSize > 4 * 1024 * 1024)
                throw new InvalidDataException("Formato inválido (chunkSize).");

            using var aes = new AesGcm(key32, TagSize);

            // FileMode.Create truncates any existing file at this path.
            await using var outFs = new FileStream(outFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            var plainBuf = ArrayPool<byte>.Shared.Rent(chunkSize);
            var cipherBuf = ArrayPool<byte>.Shared.Rent(chunkSize);

            byte[] nonce = new byte[NonceSize];
            byte[] tag = new byte[TagSize];

            long writtenTotal = 0;

            try
            {
                while (true)
                {
                    ct.ThrowIfCancellationRequested();

                    // read frame header
                    var lenBuf = new byte[4];
                    await ReadExactAsync(input, lenBuf, ct);
                    int plainLen = BinaryPrimitives.ReadInt32LittleEndian(lenBuf);

                    if (plainLen == 0) break; // end
                    // A negative length, or one above the header's chunk size, is rejected before
                    // more is read. The total cap below also refuses a frame before reading it:
                    // with a limit of 100, 90 bytes written and a 20-byte frame, 110 > 100 throws.
                    if (plainLen < 0 || plainLen > chunkSize)
                        throw new InvalidDataException("Formato inválido (plainLen).");

                    // cap total to avoid disk blowup
                    if (writtenTotal + plainLen > maxPlainBytes)
                        throw new InvalidDataException("Arquivo excede o limite permitido.");

                    await ReadExactAsync(input, nonce, ct);
                    await ReadExactAsync(input, tag, ct);

                    await ReadExactAsync(input, cipherBuf.AsMemory(0, plainLen), ct);

                    // Decrypt throws a CryptographicException when the tag does not match, so no
                    // byte of that frame reaches the hash or the file.
                    aes.Decrypt(
                        nonce,
                        cipherBuf.AsSpan(0, plainLen),
                        tag,
                        plainBuf.AsSpan(0, plainLen));

                    hash.AppendData(plainBuf, 0, plainLen);
                    await outFs.WriteAsync(plainBuf.AsMemory(0, plainLen), ct);
                    writtenTotal += plainLen;
                }

                await outFs.FlushAsync(ct);
                var sha = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                return new DecryptResult(sha, writtenTotal);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(plainBuf, clearArray: true);
                ArrayPool<byte>.Shared.Return(cipherBuf, clearArray: true);
            }
        }

        private static async Task ReadExactAsync(Stream s, byte[] buf, CancellationToken ct)
        {
            await ReadExactAsync(s, buf.AsMemory(), ct);
        }

        /// <summary>
        /// Loops because one ReadAsync may return fewer bytes than requested. A zero return before
        /// the buffer is full throws EndOfStreamException, so a truncated stream fails instead of
        /// yielding a short field.
        /// </summary>
        private static async Task ReadExactAsync(Stream s, Memory<byte> buf, CancellationToken ct)
        {
            int off = 0;
            while (off < buf.Length)
            {
                int n = await s.ReadAsync(buf.Slice(off), ct);
                if (n <= 0) throw new EndOfStreamException();
                off += n;
            }
        }

        private static async Task<byte> ReadByteAsync(Stream s, CancellationToken ct)
        {
            var b = new byte[1];
            await ReadExactAsync(s, b, ct);
            return b[0];
        }
    }
}
