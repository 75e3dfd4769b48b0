/*
 * Wraps a CNG elliptic-curve key so the service can sign text payloads with SHA-256 ECDSA and
 * publish the public half as Base64 of a 65-byte point. The key is checked to be P-256 when the
 * object is built. The instance owns the key and the signer and disposes both.
 */
using System;
using System.Security.Cryptography;

namespace ClientService
{
    /// <summary>
    /// Per-device ECDSA P-256 identity that signs payloads and exposes its public key
    /// as an uncompressed point.
    /// </summary>
    internal sealed class DeviceIdentity : IDisposable
    {
        private readonly CngKey _key;
        private readonly ECDsaCng _signer;

        /// <summary>
        /// Takes ownership of key. A createdUtc of Local or Unspecified kind is converted with
        /// ToUniversalTime, which treats Unspecified as local time. A non-P-256 key makes the
        /// constructor throw.
        /// </summary>
        public DeviceIdentity(CngKey key, DateTime createdUtc)
        {
            _key = key ?? throw new ArgumentNullException("key");
            _signer = new ECDsaCng(_key) { HashAlgorithm = CngAlgorithm.Sha256 };
            CreatedUtc = createdUtc.Kind == DateTimeKind.Utc ? createdUtc : createdUtc.ToUniversalTime();
            PublicKey = ExportUncompressedPublicKey(_key);
        }

        public string KeyName { get { return _key.KeyName ?? String.Empty; } }
        public string PublicKey { get; private set; }
        public DateTime CreatedUtc { get; private set; }

        /// <summary>
        /// A null payload signs the empty string. Text is encoded as UTF-8 before hashing, so the
        /// verifier must use the same bytes. The input and signature buffers are zeroed after use.
        /// </summary>
        public string Sign(string payload)
        {
            byte[] raw = System.Text.Encoding.UTF8.GetBytes(payload ?? String.Empty);
            try
            {
                byte[] signature = _signer.SignData(raw);
                try { return Convert.ToBase64String(signature); }
                finally { Array.Clear(signature, 0, signature.Length); }
            }
            finally { Array.Clear(raw, 0, raw.Length); }
        }

        public void Dispose()
        {
            _signer.Dispose();
            _key.Dispose();
        }

        /// <summary>
        /// The EccPublicBlob has an 8-byte header with the coordinate length as an Int32 at offset
        /// 4, followed by X and Y. P-256 gives 32, so the blob needs at least 8 + 32 * 2 = 72
        /// bytes. The output is 0x04, then X in bytes 1–32, then Y in bytes 33–64: the SEC 1
        /// uncompressed form.
        /// </summary>
        private static string ExportUncompressedPublicKey(CngKey key)
        {
            byte[] blob = key.Export(CngKeyBlobFormat.EccPublicBlob);
            try
            {
                if (blob.Length < 72)
                    throw new CryptographicException("Invalid P-256 public-key blob.");
                int coordinateLength = BitConverter.ToInt32(blob, 4);
                if (coordinateLength != 32 || blob.Length < 8 + coordinateLength * 2)
                    throw new CryptographicException("The device identity must use P-256.");
                byte[] uncompressedPoint = new byte[65];
                uncompressedPoint[0] = 0x04;
                Buffer.BlockCopy(blob, 8, uncompressedPoint, 1, 32);
                Buffer.BlockCopy(blob, 40, uncompressedPoint, 33, 32);
                try { return Convert.ToBase64String(uncompressedPoint); }
                finally { Array.Clear(uncompressedPoint, 0, uncompressedPoint.Length); }
            }
            finally { Array.Clear(blob, 0, blob.Length); }
        }
    }
}
