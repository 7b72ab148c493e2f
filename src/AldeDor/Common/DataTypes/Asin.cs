/*
 * Normalizes and validates codes that must be exactly ten uppercase letters or digits.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace Common.DataTypes
{
    public class Asin
    {
        public static string Normalize(string code)
        {
            // Strips surrounding whitespace, then double quotes, then upper-cases, so `
            // "b00abc1234" ` becomes "B00ABC1234"; a null code throws.
            return code.Trim().Trim('"').ToUpper();
        }

        /// <summary>
        /// ASINコードとして有効かチェックする
        /// </summary>
        /// <returns>有効ならtrue</returns>
        public static bool Validate([NotNullWhen(true)] string? code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return false;
            }
            // Checks the code as given, so lowercase input fails unless it goes through Normalize
            // first.
            return Regex.IsMatch(code, "^[A-Z0-9]{10}$");
        }
    }
}
