using TMPro;
using System.Text.RegularExpressions;
using static JALNORIO.SOLTETO.FileIOReader;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public static class StringExtensions
    {


        /// <summary>
        /// Converts a chemical formula such as "C22H14N4O8^2-" into TMP rich text:<br/>
        /// digits after elements or brackets become &lt;sub&gt;, caret and trailing charges become &lt;sup&gt;,<br/>
        /// and descriptors followed by a dash (cis-, tert-, R-, ...) can be italicized.<br/>
        /// Name-like strings only get their descriptors italicized.
        /// </summary>

        public static string ToChemicalFormulaRichText(this string input, bool italicizeDescriptors = true)
        {
            if (string.IsNullOrWhiteSpace(input))
                return input;

            // Detect "name-like" strings
            bool looksLikeName = NameLikeRx.IsMatch(input) && !FormulaTokenRx.IsMatch(input);
            if (looksLikeName)
            {
                if (!italicizeDescriptors)
                    return input;

                // ✅ Italicize stereo/orientation descriptors only (cis, trans, tert, meso, R, S, etc.)
                // Each descriptor gets its own <i>...</i> and the comma separators stay upright.
                return DescriptorRx.Replace(input, "<i>$1</i>");
            }

            // ---- Formula formatting ----
            string s = input;

            // a) Explicit caret superscripts (^2, ^3-, ^+) -> <sup>
            s = CaretSupRx.Replace(s, "<sup>$1</sup>");

            // b) Charges at end (5+, 6-, +2) -> extract into <sup> after subscripting
            string chargePart = null;
            // The charge is removed before subscripting; otherwise in "SO4 2-" style endings its
            // digit would be turned into a subscript.
            var m = ChargeRx.Match(s);
            if (m.Success)
            {
                chargePart = m.Groups[1].Value;       // "5+" or "6-" or "+2"
                // Example: "Fe3+" becomes "Fe3", then "Fe<sub>3</sub>", then the charge is
                // appended as "<sup>3+</sup>".
                s = s.Substring(0, m.Index);          // remove it for now
            }

            // c) Element/ring subscripts (N4, O2, O8, C22...), not followed by "-a/-e" locants
            s = SubscriptRx.Replace(s, "<sub>$1</sub>");

            // Re-attach charges safely as <sup>
            if (!string.IsNullOrEmpty(chargePart))
                s += "<sup>" + chargePart + "</sup>";

            // Descriptor italics run last so that their tags do not disturb the subscript and
            // charge matching.
            if (italicizeDescriptors)
            {
                // ✅ Only italicize a known set, followed by a dash ("syn-", "tert-", "R-", etc.)
                s = DescriptorRx.Replace(s, "<i>$1</i>");
            }

            return s;
        }

        // Heuristic: if it has lowercase language words or commas, it's probably a name with punctuation.
        // (We avoid matching things that look like a formula token).
        private static readonly Regex NameLikeRx =
            new Regex(@"[a-z]{3,}|,|-\d", RegexOptions.Compiled); // lowercase words, comma, or digit-dash locants

        // Formula token heuristic: element+digits, atom counts like C22, closing+digits, or any caret
        // NOTE: no \b inside alternation here
        private static readonly Regex FormulaTokenRx =
            new Regex(@"(?:[A-Z][a-z]{0,2}\d)|(?:[\)\]]\d)|\^", RegexOptions.Compiled);

        // Subscripts and charges, tuned to avoid inline numbering traps
        private static readonly Regex CaretSupRx = new Regex(
            @"\^(\d+(?:[+-]{1,3}(?![A-Za-z]))?|[+-]{1,3})",
            RegexOptions.Compiled);

        /// <summary>
        /// The charge must end the string and follow a letter or closing bracket, so a digit inside
        /// the formula is never read as a charge.
        /// </summary>
        private static readonly Regex ChargeRx = new Regex(
            @"(?<=[A-Za-z\)\]])(\d?[+-]{1,3})$",
            RegexOptions.Compiled);

        /// <summary>
        /// Digits followed by "-" and a lowercase letter are locants, not counts, and stay
        /// unsubscripted.
        /// </summary>
        private static readonly Regex SubscriptRx = new Regex(
            @"(?<=(?:[A-Z][a-z]{0,2}|[\)\]]))(\d+)(?!-[a-z])",
            RegexOptions.Compiled);

        // Descriptors like syn-, anti-, tert-, R-, S-, cis-, trans-, endo-, exo-, N-, O-, D-.
        // - Must be preceded by a non-letter (or string start)
        // - Must be followed by '-'
        // - We capture only the descriptor (no hyphen)
        private static readonly Regex DescriptorRx = new Regex(
            @"(?<![A-Za-z])(meso|cis|trans|syn|anti|endo|exo|sec|tert|ortho|meta|para|[RSEZNOD])(?=-)",
            RegexOptions.Compiled);
    }
}
