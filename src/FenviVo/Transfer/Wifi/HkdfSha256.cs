/*
 * Derives a 32-byte key with HKDF over HMAC-SHA256. Extract hashes the input keying material keyed
 * by the salt, and expand hashes info plus a 0x01 counter keyed by that result.
 */
using System.Security.Cryptography;

namespace FenviVo.Transfer.Wifi;

public static class HkdfSha256
{
    public static byte[] DeriveKey32(byte[] ikm, byte[] salt, byte[] info)
    {
        if (ikm is null) throw new ArgumentNullException(nameof(ikm));
        // A null salt or info acts as empty.
        salt ??= Array.Empty<byte>();
        info ??= Array.Empty<byte>();

        // Extract
        byte[] prk;
        using (var hmac = new HMACSHA256(salt))
        {
            prk = hmac.ComputeHash(ikm);
        }

        // Expand (single block)
        using var hmac2 = new HMACSHA256(prk);
        var input = new byte[info.Length + 1];
        Buffer.BlockCopy(info, 0, input, 0, info.Length);
        input[^1] = 0x01;
        var okm = hmac2.ComputeHash(input);
        if (okm.Length == 32) return okm;
        var key = new byte[32];
        Buffer.BlockCopy(okm, 0, key, 0, 32);
        return key;
    }
}
