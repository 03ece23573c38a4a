/*
 * Builds random passwords from a look-alike-free alphabet, drawing each character from a
 * cryptographic random source and joining fixed-size groups with hyphens.
 */
using System.Security.Cryptography;
using System.Text;

namespace PriroVel.Report.Core;

public static class PasswordGenerator {
    // Uppercase letters and digits without the look-alikes: no I, O, L, 0, 1.
    private const string Alphabet = "ACDEFGHJKMNPQRTUVWXY34679";

    /// <summary>
    /// The defaults give three hyphen-joined groups of four, such as "ACDE-3469-XYQT".
    /// </summary>
    public static string Generate(int groups = 3, int groupSize = 4) {
        var builder = new StringBuilder();
        for (var g = 0; g < groups; g++) {
            if (g > 0) {
                builder.Append('-');
            }
            for (var i = 0; i < groupSize; i++) {
                builder.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);
            }
        }
        return builder.ToString();
    }
}
