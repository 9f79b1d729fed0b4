/*
 * Holds shared delimiter sets, regex character classes and marker strings for splitting and
 * filtering signature text, plus a type that pairs a postal code regex with a street address
 * regex.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace FenreNex.Core
{
    internal class AddressRegexPair
    {
        public AddressRegexPair(Regex postalCode, Regex streetAddress)
        {
            PostalCodeRegex = postalCode;
            StreetAddressRegex = streetAddress;
        }

        public Regex PostalCodeRegex { get; private set; }
        public Regex StreetAddressRegex { get; private set; }
    }

    internal static class StringResources
    {
        public static char[] nameTokenDelims = { ' ', ',', '.' };
        public static char[] lineBreakDelims = { '\n', '\r' };
        public static char[] contextDelims = { ' ', ',', '\n', '\r', '|', '+', '\u00A0' };
        public static char[] blockDelims = { '|', '+', '/', '\\' };
        public static char[] tokenDelims = { ':', ' ' };
        public static char[] bodyDelims = { ' ', '\n', '\r'};
        public static char[] nameDelims = { ' ', '"' };

        /// <summary>
        /// Negated classes: each match is a run of characters outside the allowed lowercase
        /// letters, digits and listed punctuation.
        /// </summary>
        public static string tokenCharset = @"[^a-z0-9&# \xA0\-\.\,]+";
        public static string jobTitleCharset = @"[^a-z0-9&# \+\|\-\.\,]+";

        /// <summary>
        /// The letters of ext in both cases act as delimiters, so extension markers split a phone
        /// number into parts.
        /// </summary>
        public static char[] phoneDelims = { ' ', ',', '\n', '\r', '.', ',', '&', 'e', 'x', 't', 'E', 'X', 'T', '#' };
        public static string phoneCharset = @"[^\+()0-9&# \-\.\,ext]+";      

        public static string from = "From: ";
        public static string forwardedMessage = "Forwarded Message";

        public static string confidential = "confidential";
        public static string notice = "notice";
    }
}
