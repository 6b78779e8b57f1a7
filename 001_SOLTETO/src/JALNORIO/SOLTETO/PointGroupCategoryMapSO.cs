/*
 * Provides a Unity asset that maps a point-group symbol to the heading of the broader family it
 * belongs to, such as C<sub>nv</sub> for C3v. The built-in table pairs each symbol with a title
 * string. GetCategoryTitle copies that table into a dictionary the first time it is called and
 * answers every later call from that dictionary. Symbols that have no row in the table come back
 * as "unclassified".
 */
using UnityEngine;
using System.Collections.Generic;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// Lets the asset be created from the editor's Create menu at the given path, with
    /// PointGroupCategoryMap as the default file name.
    /// </summary>
    [CreateAssetMenu(fileName = "PointGroupCategoryMap", menuName = "JALNORIO.SOLTETO/Point Group Category Map")]
    public class PointGroupCategoryMapSO : ScriptableObject
    {
        /// <summary>
        /// Default table from symbol to family heading, filled by the field initializer. Several
        /// symbols share one identical title string, so the heading acts as a group label for all
        /// of them. The &lt;sub&gt; tags are rich-text subscript markup, so the strings are meant
        /// for a text display that renders such tags. Row order only matters when a symbol appears
        /// twice, because the first row for a symbol wins.
        /// </summary>
        [Header("Symbol → 大分類 對照表")]
        List<CategoryMapping> mappings = new List<CategoryMapping>() {
            new CategoryMapping() { Symbol = PointGroup.Symbol.C1, CategoryTitle = "C<sub>1</sub>, C<sub>i</sub>, C<sub>s</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.Ci, CategoryTitle = "C<sub>1</sub>, C<sub>i</sub>, C<sub>s</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.Cs, CategoryTitle = "C<sub>1</sub>, C<sub>i</sub>, C<sub>s</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.Cinfv, CategoryTitle = "C<sub>∞v</sub>, D<sub>∞h</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.Dinfh, CategoryTitle = "C<sub>∞v</sub>, D<sub>∞h</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C2, CategoryTitle = "C<sub>n</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C3, CategoryTitle = "C<sub>n</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C4, CategoryTitle = "C<sub>n</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C5, CategoryTitle = "C<sub>n</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C6, CategoryTitle = "C<sub>n</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C7, CategoryTitle = "C<sub>n</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C8, CategoryTitle = "C<sub>n</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D2, CategoryTitle = "D<sub>n</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D3, CategoryTitle = "D<sub>n</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D4, CategoryTitle = "D<sub>n</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D5, CategoryTitle = "D<sub>n</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D6, CategoryTitle = "D<sub>n</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D7, CategoryTitle = "D<sub>n</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D8, CategoryTitle = "D<sub>n</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C2v, CategoryTitle = "C<sub>nv</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C3v, CategoryTitle = "C<sub>nv</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C4v, CategoryTitle = "C<sub>nv</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C5v, CategoryTitle = "C<sub>nv</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C6v, CategoryTitle = "C<sub>nv</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C7v, CategoryTitle = "C<sub>nv</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C8v, CategoryTitle = "C<sub>nv</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C2h, CategoryTitle = "C<sub>nh</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C3h, CategoryTitle = "C<sub>nh</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C4h, CategoryTitle = "C<sub>nh</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C5h, CategoryTitle = "C<sub>nh</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C6h, CategoryTitle = "C<sub>nh</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C7h, CategoryTitle = "C<sub>nh</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.C8h, CategoryTitle = "C<sub>nh</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D2h, CategoryTitle = "D<sub>nh</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D3h, CategoryTitle = "D<sub>nh</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D4h, CategoryTitle = "D<sub>nh</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D5h, CategoryTitle = "D<sub>nh</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D6h, CategoryTitle = "D<sub>nh</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D7h, CategoryTitle = "D<sub>nh</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D8h, CategoryTitle = "D<sub>nh</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D2d, CategoryTitle = "D<sub>nd</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D3d, CategoryTitle = "D<sub>nd</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D4d, CategoryTitle = "D<sub>nd</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D5d, CategoryTitle = "D<sub>nd</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D6d, CategoryTitle = "D<sub>nd</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D7d, CategoryTitle = "D<sub>nd</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.D8d, CategoryTitle = "D<sub>nd</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.S4, CategoryTitle = "S<sub>n</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.S8, CategoryTitle = "S<sub>n</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.S6, CategoryTitle = "S<sub>n</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.T, CategoryTitle = "T, T<sub>d</sub>, T<sub>h</sub>, O, O<sub>h</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.Th, CategoryTitle = "T, T<sub>d</sub>, T<sub>h</sub>, O, O<sub>h</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.Td, CategoryTitle = "T, T<sub>d</sub>, T<sub>h</sub>, O, O<sub>h</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.O, CategoryTitle = "T, T<sub>d</sub>, T<sub>h</sub>, O, O<sub>h</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.Oh, CategoryTitle = "T, T<sub>d</sub>, T<sub>h</sub>, O, O<sub>h</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.I, CategoryTitle = "I, I<sub>h</sub>" },
            new CategoryMapping() { Symbol = PointGroup.Symbol.Ih, CategoryTitle = "I, I<sub>h</sub>" }
        };

        /// <summary>
        /// Cache built from mappings on the first lookup. It stays null until GetCategoryTitle runs
        /// and is never rebuilt afterwards, so changes made to mappings after that first call do
        /// not reach later lookups.
        /// </summary>
        Dictionary<PointGroup.Symbol, string> _lookup;

        /// <summary>
        /// Returns the family heading for symbol, or the literal "unclassified" when no row exists
        /// for it. For example, C5h finds its row and returns "C&lt;sub&gt;nh&lt;/sub&gt;", and Oh
        /// returns "T, T&lt;sub&gt;d&lt;/sub&gt;, T&lt;sub&gt;h&lt;/sub&gt;, O,
        /// O&lt;sub&gt;h&lt;/sub&gt;".
        /// </summary>
        public string GetCategoryTitle(PointGroup.Symbol symbol)
        {
            // The null check makes the dictionary fill happen only once, on the first call; later
            // calls go straight to the lookup below.
            if (_lookup == null)
            {
                _lookup = new Dictionary<PointGroup.Symbol, string>();
                // Each row is checked before Add, because Add throws on a key that is already
                // present. With that check a repeated symbol is skipped, and the earliest row in
                // the list keeps its title.
                foreach (var m in mappings)
                    if (!_lookup.ContainsKey(m.Symbol)) _lookup.Add(m.Symbol, m.CategoryTitle);
            }
            // TryGetValue turns a missing symbol into the fallback string instead of the
            // KeyNotFoundException that an indexer lookup would raise.
            if (!_lookup.TryGetValue(symbol, out var title)) return "unclassified";
            return title;
        }

        /// <summary>
        /// One row of the table, pairing a symbol with the heading text shown for it. It is marked
        /// Serializable so Unity can store its public fields wherever the type is serialized.
        /// </summary>
        [System.Serializable]
        public class CategoryMapping
        {
            public PointGroup.Symbol Symbol;
            /// <summary>
            /// May contain rich-text tags; GetCategoryTitle returns the text unchanged.
            /// </summary>
            public string CategoryTitle;
        }
    }
}
