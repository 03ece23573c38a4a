/*
 * Password-encrypts report bytes. It derives a 256-bit key with PBKDF2-SHA256 from a fresh random
 * salt, then seals the data with AES-GCM under a fresh random nonce. Encrypt returns the
 * ciphertext with the tag appended, together with the salt, nonce and iteration count that Decrypt
 * needs to derive the same key and check the tag. The derived key is zeroed once the cipher has
 * been used.
 */
using System.Security.Cryptography;
using System.Text;

namespace PriroVel.Report.Core;

public static class ReportProtector {
    // The scheme named in a protected report's caption: PBKDF2-SHA256 key, AES-256-GCM, tag after
    // the ciphertext.
    public const string Algorithm = "PBKDF2-SHA256/AES-256-GCM";
    public const int Iterations = 600_000;
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;

    /// <summary>
    /// The iteration count is stored in the result, so Decrypt uses whatever count was chosen here.
    /// </summary>
    public static Sealed Encrypt(byte[] plain, string password, int iterations = Iterations) {
        ArgumentException.ThrowIfNullOrEmpty(password);

        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var key = Derive(password, salt, iterations);
        try {
            var tag = new byte[TagSize];
            var ciphertext = new byte[plain.Length];
            using var aes = new AesGcm(key, TagSize);
            // GCM ciphertext is the same length as the plaintext, so the buffer is plain.Length
            // bytes.
            aes.Encrypt(nonce, plain, ciphertext, tag);

            // [ciphertext | tag] is exactly what WebCrypto's AES-GCM produces.
            var data = new byte[plain.Length + TagSize];
            Buffer.BlockCopy(ciphertext, 0, data, 0, plain.Length);
            Buffer.BlockCopy(tag, 0, data, plain.Length, TagSize);
            return new Sealed(data, salt, nonce, iterations);
        } finally {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public static byte[] Decrypt(Sealed sealedData, string password) {
        var key = Derive(password, sealedData.Salt, sealedData.Iterations);
        try {
            // The last TagSize bytes of Data are the authentication tag; AesGcm throws if the tag
            // does not match, for example when the password is wrong.
            var dataLength = sealedData.Data.Length - TagSize;
            var plain = new byte[dataLength];
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(
                sealedData.Nonce,
                sealedData.Data.AsSpan(0, dataLength),
                sealedData.Data.AsSpan(dataLength),
                plain);
            return plain;
        } finally {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static byte[] Derive(string password, byte[] salt, int iterations) {
        // FormC normalisation makes the same password typed as composed or decomposed Unicode
        // derive the same key.
        var normalized = password.Normalize(NormalizationForm.FormC);
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(normalized),
            salt,
            iterations,
            HashAlgorithmName.SHA256,
            KeySize);
    }

    public sealed record Sealed(byte[] Data, byte[] Salt, byte[] Nonce, int Iterations);
}
