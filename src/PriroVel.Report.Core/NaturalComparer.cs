/*
 * Orders strings in natural order by walking both strings together with two cursors, comparing
 * each pair of digit runs by numeric value and every other character by its invariant uppercase
 * form. A null string sorts before any non-null string. When one string runs out first, the
 * shorter remainder wins, and strings that still tie fall back to ordinal comparison, so only
 * identical strings compare equal.
 */
namespace PriroVel.Report.Core;

// Natural order: compares digit runs by numeric value and all other
// characters case-insensitively. That makes "Post 2" sort before "Post 10".
public sealed class NaturalComparer : IComparer<string> {
    /// <summary>
    /// Shared instance; the comparer holds no state.
    /// </summary>
    public static readonly NaturalComparer Instance = new();

    public int Compare(string? x, string? y) {
        if (ReferenceEquals(x, y)) {
            return 0;
        }
        if (x is null) {
            return -1;
        }
        if (y is null) {
            return 1;
        }

        var i = 0;
        var j = 0;
        while (i < x.Length && j < y.Length) {
            if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j])) {
                var start1 = i;
                var start2 = j;
                // Leading zeros are skipped before measuring, so "007" and "7" both count as one
                // significant digit.
                while (start1 < x.Length && x[start1] == '0') {
                    start1++;
                }
                while (start2 < y.Length && y[start2] == '0') {
                    start2++;
                }

                var end1 = start1;
                var end2 = start2;
                while (end1 < x.Length && char.IsAsciiDigit(x[end1])) {
                    end1++;
                }
                while (end2 < y.Length && char.IsAsciiDigit(y[end2])) {
                    end2++;
                }

                var digits1 = end1 - start1;
                var digits2 = end2 - start2;
                // More significant digits means a larger number: "x9" against "x10" gives 1 - 2 =
                // -1.
                if (digits1 != digits2) {
                    return digits1 - digits2;
                }
                // Same digit count means same magnitude, so a byte comparison
                // is a numeric comparison. Bigger zero padding sorts second.
                var digitCompare = string.CompareOrdinal(x, start1, y, start2, digits1);
                if (digitCompare != 0) {
                    return digitCompare;
                }
                // Counts the skipped zeros on each side: "07" against "7" gives (1) - (0) = 1.
                var padding = (start1 - i) - (start2 - j);
                if (padding != 0) {
                    return padding;
                }

                i = end1;
                j = end2;
            } else {
                // Uppercasing both characters makes "a" and "A" tie here.
                var c = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                if (c != 0) {
                    return c;
                }
                i++;
                j++;
            }
        }
        // A string that ends earlier sorts first. A full tie such as "a" against "A" goes to
        // ordinal order, which puts "A" first.
        var remaining = (x.Length - i) - (y.Length - j);
        return remaining != 0 ? remaining : string.CompareOrdinal(x, y);
    }
}
