/*
 * Keeps per-device 32-byte transfer keys, protected with Windows DPAPI for the current user, in a
 * JSON file under the application data folder. TransferPairing is an immutable entry holding the
 * device id, an optional name, the base64 of the protected key and two timestamps. FromKey32
 * protects a raw key and GetKey32 recovers it. TransferPairingStore reads the whole file on every
 * call and rewrites it whole on changes, matching device ids without regard to case. Each
 * read-modify-write runs under a single lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace FenviVo.Transfer
{
    public sealed class TransferPairing
    {
        public string DeviceId { get; init; }
        public string? DeviceName { get; init; }
        public string ProtectedKeyB64 { get; init; } // DPAPI protected bytes
        public DateTimeOffset CreatedUtc { get; init; }
        public DateTimeOffset LastSeenUtc { get; init; }

        /// <summary>
        /// Rejects a blank id or key text, trims the id and name, and turns a blank name into null.
        /// Since this is the only public constructor and its parameters match the property names,
        /// System.Text.Json also builds loaded entries through it.
        /// </summary>
        public TransferPairing(string deviceId, string protectedKeyB64, DateTimeOffset createdUtc, DateTimeOffset lastSeenUtc, string? deviceName = null)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) throw new ArgumentException("deviceId inválido.", nameof(deviceId));
            if (string.IsNullOrWhiteSpace(protectedKeyB64)) throw new ArgumentException("protectedKeyB64 inválido.", nameof(protectedKeyB64));

            DeviceId = deviceId.Trim();
            ProtectedKeyB64 = protectedKeyB64;
            CreatedUtc = createdUtc;
            LastSeenUtc = lastSeenUtc;
            DeviceName = string.IsNullOrWhiteSpace(deviceName) ? null : deviceName.Trim();
        }

        public byte[] GetKey32()
        {
            var prot = Convert.FromBase64String(ProtectedKeyB64);
            // CurrentUser scope ties the protected bytes to the Windows user account that
            // protected them. Unprotect throws a CryptographicException if they cannot be
            // unprotected.
            return ProtectedData.Unprotect(prot, null, DataProtectionScope.CurrentUser);
        }

        public static TransferPairing FromKey32(string deviceId, byte[] key32, string? deviceName = null)
        {
            if (key32 == null || key32.Length != 32) throw new ArgumentException("key32 deve ter 32 bytes.", nameof(key32));
            var prot = ProtectedData.Protect(key32, null, DataProtectionScope.CurrentUser);
            var b64 = Convert.ToBase64String(prot);
            var now = DateTimeOffset.UtcNow;
            return new TransferPairing(deviceId, b64, now, now, deviceName);
        }

        /// <summary>
        /// Returns a copy with LastSeenUtc set to now, leaving this instance unchanged.
        /// </summary>
        public TransferPairing Touch() => new(
            deviceId: DeviceId,
            protectedKeyB64: ProtectedKeyB64,
            createdUtc: CreatedUtc,
            lastSeenUtc: DateTimeOffset.UtcNow,
            deviceName: DeviceName
        );
    }

    public sealed class TransferPairingStore
    {
        /// <summary>
        /// Web defaults write camelCase property names and read them case-insensitively.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
        };

        private readonly string _baseDir;
        private readonly string _filePath;
        /// <summary>
        /// Serializes each load-and-save on this instance so two calls cannot interleave and lose a
        /// change.
        /// </summary>
        private readonly object _gate = new();

        public TransferPairingStore(string? baseDir = null)
        {
            _baseDir = baseDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bralenor", "Transfer");
            _filePath = Path.Combine(_baseDir, "pairings.json");
            Directory.CreateDirectory(_baseDir);
        }

        public IReadOnlyList<TransferPairing> GetAll()
        {
            lock (_gate) return LoadUnsafe().ToList();
        }

        public bool TryGet(string deviceId, out TransferPairing pairing)
        {
            pairing = null!;
            if (string.IsNullOrWhiteSpace(deviceId)) return false;

            lock (_gate)
            {
                var all = LoadUnsafe();
                var p = all.FirstOrDefault(p => string.Equals(p.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
                if (p == null) return false;
                pairing = p;
                return true;
            }
        }

        public TransferPairing UpsertKey32(string deviceId, byte[] key32, string? deviceName = null)
        {
            var p = TransferPairing.FromKey32(deviceId, key32, deviceName);
            Upsert(p);
            return p;
        }

        public void Upsert(TransferPairing pairing)
        {
            if (pairing == null) throw new ArgumentNullException(nameof(pairing));

            lock (_gate)
            {
                // A file that cannot be read throws here, so the save below never replaces it.
                var all = LoadUnsafe(throwOnError: true);
                // On a match, the stored id keeps its original casing and CreatedUtc and the key
                // is replaced. A null DeviceName keeps the previous name.
                int idx = all.FindIndex(p => string.Equals(p.DeviceId, pairing.DeviceId, StringComparison.OrdinalIgnoreCase));

                if (idx >= 0)
                {
                    // atualizar (preservar CreatedUtc)
                    var prev = all[idx];
                    var updated = new TransferPairing(
                        deviceId: prev.DeviceId,
                        protectedKeyB64: pairing.ProtectedKeyB64,
                        createdUtc: prev.CreatedUtc,
                        lastSeenUtc: DateTimeOffset.UtcNow,
                        deviceName: pairing.DeviceName ?? prev.DeviceName
                    );
                    all[idx] = updated;
                }
                else
                {
                    // A new entry's LastSeenUtc is set to the time of saving through Touch.
                    all.Add(pairing.Touch());
                }

                SaveUnsafe(all);
            }
        }

        public bool Remove(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return false;

            lock (_gate)
            {
                // A load failure here gives an empty list, so nothing is removed and the file is
                // not written.
                var all = LoadUnsafe();
                var removed = all.RemoveAll(p => string.Equals(p.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)) > 0;
                if (removed) SaveUnsafe(all);
                return removed;
            }
        }

        private List<TransferPairing> LoadUnsafe(bool throwOnError = false)
        {
            try
            {
                // A missing file, a blank file and a JSON null all load as an empty list. Any
                // other failure does too, unless throwOnError is set.
                if (!File.Exists(_filePath)) return new List<TransferPairing>();
                var json = File.ReadAllText(_filePath);
                if (string.IsNullOrWhiteSpace(json)) return new List<TransferPairing>();

                var list = JsonSerializer.Deserialize<List<TransferPairing>>(json, JsonOpts);
                return list ?? new List<TransferPairing>();
            }
            catch when (!throwOnError)
            {
                return new List<TransferPairing>();
            }
        }

        private void SaveUnsafe(List<TransferPairing> list)
        {
            // Recreates the folder in case it was deleted after construction, then rewrites the
            // file in full.
            Directory.CreateDirectory(_baseDir);
            var json = JsonSerializer.Serialize(list, JsonOpts);
            File.WriteAllText(_filePath, json);
        }
    }
}
