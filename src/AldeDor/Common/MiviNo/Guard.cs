/*
 * Null-or-empty checks over two, three or four strings that also hand each input back through an
 * out parameter marked NotNullWhen(true). After "if (Guard.AllNotNullOrEmpty(out var a, out var b,
 * x, y))", the compiler treats a and b as non-null inside the branch, so no further null checks
 * are needed there.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection.Metadata.Ecma335;

namespace Common
{
    public static class Guard
    {
        public static bool AllNotNullOrEmpty([NotNullWhen(true)] out string? str1, [NotNullWhen(true)] out string? str2, string? input1, string? input2)
        {
            str1 = input1; str2 = input2;
            return !string.IsNullOrEmpty(str1) && !string.IsNullOrEmpty(str2);
        }
        public static bool AllNotNullOrEmpty([NotNullWhen(true)] out string? str1, [NotNullWhen(true)] out string? str2, [NotNullWhen(true)] out string? str3, string? input1, string? input2, string? input3)
        {
            str1 = input1; str2 = input2;  str3 = input3;
            return !string.IsNullOrEmpty(str1) && !string.IsNullOrEmpty(str2) && !string.IsNullOrEmpty(str3);
        }
        public static bool AllNotNullOrEmpty([NotNullWhen(true)] out string? str1, [NotNullWhen(true)] out string? str2, [NotNullWhen(true)] out string? str3, [NotNullWhen(true)] out string? str4, string? input1, string? input2, string? input3, string input4)
        {
            str1 = input1; str2 = input2; str3 = input3; str4 = input4;
            return !string.IsNullOrEmpty(str1) && !string.IsNullOrEmpty(str2) && !string.IsNullOrEmpty(str3) && !string.IsNullOrEmpty(str4);
        }

    }
}
