/*
 * Text handled as a list of symbols, one per text element (a character with its combining marks
 * or a surrogate pair counts as one), and the edit that turns one symbol list into another: where
 * it starts, how many symbols it removed and how many it added.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace C1.Phone
{
    /// <summary>
    /// Describes one edit of a text: at Offset, RemovedLength symbols gave way to AddedLength new ones.
    /// </summary>
    internal class TextChangeInfo
    {
        public int Offset { get; set; }
        public int RemovedLength { get; set; }
        public int AddedLength { get; set; }
    }

    internal static class CompositeTextUtils
    {
        internal static IList<string> ConvertToSymbolList(string text)
        {
            var symbols = new List<string>();
            var e = StringInfo.GetTextElementEnumerator(text ?? string.Empty);
            while (e.MoveNext())
            {
                symbols.Add(e.GetTextElement());
            }
            return symbols;
        }

        internal static string ConvertSymbolListToString(IList<string> symbols)
        {
            var sb = new StringBuilder();
            foreach (var s in symbols)
            {
                sb.Append(s);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Finds the edit from oldSymbols to newSymbols: the common start, which does not reach past
        /// the caret, and the common end are kept, the rest was replaced. Typing "5" with the caret
        /// after "12" in "12.00" gives Offset 2, RemovedLength 0, AddedLength 1.
        /// </summary>
        internal static TextChangeInfo GetTextChange(IList<string> oldSymbols, IList<string> newSymbols, int caret)
        {
            int shorter = System.Math.Min(oldSymbols.Count, newSymbols.Count);
            int prefix = 0;
            while (prefix < shorter && (caret < 0 || prefix < caret) && oldSymbols[prefix] == newSymbols[prefix])
            {
                prefix++;
            }
            int suffix = 0;
            while (suffix < shorter - prefix && oldSymbols[oldSymbols.Count - 1 - suffix] == newSymbols[newSymbols.Count - 1 - suffix])
            {
                suffix++;
            }
            return new TextChangeInfo
            {
                Offset = prefix,
                RemovedLength = oldSymbols.Count - prefix - suffix,
                AddedLength = newSymbols.Count - prefix - suffix
            };
        }
    }
}
