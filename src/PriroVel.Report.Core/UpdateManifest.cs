using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace PriroVel.Report.Core;

/// <summary>
/// What the publishing page describes a release with, and what the application trusts.
///
/// Six lines, in a fixed order, joined by newlines.
/// </summary>
/// <param name="Version">The release this describes, as it runs (<c>1.2.0</c>).</param>
/// <param name="Url">Where the verified file can be had.</param>
/// <param name="Sha256">Lower-case hexadecimal SHA-256 of the file at <see cref="Url"/>.</param>
/// <param name="Size">The file's length.</param>
/// <param name="Notes">Short, human-readable, and checked before it reaches the screen.</param>
/// <param name="Released">UTC date, <c>2026-05-02</c>.</param>
public sealed record UpdateManifest(
    string Version,
    string Url,
    string Sha256,
    long Size,
    string Notes,
    string Released)
    {
        /// <summary>The public half of the signing key, used to check a manifest wherever it arrived from.</summary>
        public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA4dJYtbjB09LU73XS+UYx\n6Ing9MKW89NQMTs3/I0xlZfmL8dncUR6ubwBNjSLotaw2oEI9Nn0Q+IksEMOPSW0\n5wsP8YPcsJaRVvo995GVg7PHoVwa5jmU4FzNb3vzuiOCKq7y4/HiX6sMjE80RQnb\n1vkCEB5zQQyUmzLhGYdk0NJRUeoJGIMq1tXYD7mYPMPaQeiBDZTaOemD54sClJzi\ni7Aq//tRYZQ5MSrd78QvA1urGqoEdSFA6bnDpzh4VsbUTFrg0so9DnXm/5nJC8is\nHn+APUEwg2IadZbnRvydBZiNuUrJGFqd7EPShCDJV25nqweNRn+lZ/Vh5RniVGks\n0aNuiun5eQITAITC4OEDyaO0R9k6PbW91H2evAgHcR15p1UE2uviiEXTGKAkqSa1\nrIvg5HEXRN8papn94ghtqq6TDHxffr2Oj0/8+pvQR0yntUKlKMVRUYP9fdWBjuRX\njqMLUuEH+6Y7eV+FylVh2N/ST4+PA0/PeAdTZxtf1QU7AgMBAAE=\n-----END PUBLIC KEY-----";

        /// <summary>The six fields the signature covers, with version, URL and hash first.</summary>
        private byte[] signedBytes() => System.Text.Encoding.UTF8.GetBytes(string.Join(
            '\n', Version, Url, Sha256.ToLowerInvariant(), Size.ToString(System.Globalization.CultureInfo.InvariantCulture), Notes, Released));

        /// <summary>The version as an orderable value.</summary>
        public System.Version ParsedVersion => System.Version.Parse(Version);

        /// <summary>Why the last verification failed, for a report on it.</summary>
        public static string LastError { get; private set; } = "";

        /// <summary>The manifest as it is published: the same six lines in the same order.</summary>
        public string ToSignedJson(string privateKeyPem)
        {
            // The hash is lower-cased both when signing and in the published JSON, so a verifier
            // building signedBytes from the JSON sees identical bytes.
            using var key = RSA.Create();
            key.ImportFromPem(privateKeyPem);
            byte[] signature = key.SignData(signedBytes(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return new JsonObject
            {
                ["version"] = Version,
                ["url"] = Url,
                ["sha256"] = Sha256.ToLowerInvariant(),
                ["size"] = Size,
                ["notes"] = Notes,
                ["released"] = Released,
                ["signature"] = Convert.ToBase64String(signature),
            }.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// The manifest only when its signature verifies, its hash is well formed and its version
        /// can be ordered (an unorderable version cannot say whether it is newer).
        /// </summary>
        public static UpdateManifest? ParseVerified(string json, string publicKeyPem = PublicKeyPem)
        {
            try
            {
                // A missing required field becomes a null cast or NullReferenceException and is
                // caught below; missing notes or released default to empty.
                var o = JsonNode.Parse(json)!.AsObject();
                var manifest = new UpdateManifest(
                    (string)o["version"]!,
                    (string)o["url"]!,
                    (string)o["sha256"]!,
                    (long)o["size"]!,
                    (string)o["notes"] ?? "",
                    (string)o["released"] ?? "");
                byte[] signature = Convert.FromBase64String((string)o["signature"]!);

                using var key = RSA.Create();
                key.ImportFromPem(publicKeyPem);
                // Keys under 3072 bits are refused before any signature check.
                if (key.KeySize < 3072)
                {
                    LastError = "The signing key is not an acceptable RSA key.";
                    return null;
                }
                if (!key.VerifyData(manifest.signedBytes(), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    LastError = "The update is not signed by its publisher.";
                    return null;
                }
                // Reading the version throws for non-numeric forms, which the catch turns into a
                // null result.
                _ = manifest.ParsedVersion;   // numeric parts only, or System.Version refuses it
                // Hash and URL checks run after the signature, and a failure here returns null
                // without setting LastError.
                if (manifest.Sha256.Length != 64 || !manifest.Sha256.All(char.IsAsciiHexDigit))
                    return null;
                if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out _))
                    return null;
                return manifest;
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException
                or InvalidOperationException or ArgumentException or NullReferenceException
                or CryptographicException or OverflowException
                or PlatformNotSupportedException)
            {
                // LastError is static and shared, so concurrent verifications can overwrite each
                // other's message.
                LastError = ex.GetType().Name + ": " + ex.Message;
                return null;
            }
        }

        /// <summary>Lowercase hexadecimal SHA-256 of a file's contents, the way the manifest publishes it.</summary>
        public static string FileSha256(string path)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexStringLower(SHA256.HashData(stream));
        }
    }
