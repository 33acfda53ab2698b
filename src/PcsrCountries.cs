/*
 * Provides a fixed list of allowed country and region codes with Chinese and English names, and
 * converts between raw input, stored codes and dropdown positions. Normalize is the single path
 * from user or saved text to a stored code: it checks for two ASCII letters, applies the alias
 * table, then requires membership in the list. Dropdown positions are list indices shifted by one,
 * with position 0 reserved for the unset entry, so the order of All fixes what each saved dropdown
 * index means.
 */
using System;

namespace PeakCSR
{
    /// <summary>
    /// Frozen country/region whitelist. ISO 3166-1 alpha-2 codes; <c>""</c> = unset (stored as a bare empty string, never
    /// <c>null</c>). Sovereign aliases (TW→CN, …) live here and nowhere else.
    /// </summary>
    public static class PcsrCountries
    {
        public const string Unset = "";
        public const string SovereignHome = "CN";

        public struct Country
        {
            public string Code;
            public string Zh;
            public string En;

            public Country(string code, string zh, string en)
            {
                Code = code;
                Zh = zh;
                En = en;
            }
        }

        /// <summary>
        /// Array order matters: IndexOf, CodeAt and the dropdown mapping all use positions in this
        /// array, so inserting an entry shifts every later index.
        /// </summary>
        public static readonly Country[] All = new[]
        {
            new Country("CN", "中国",        "China"),
            new Country("JP", "日本",        "Japan"),
            new Country("KR", "韩国",        "South Korea"),
            new Country("SG", "新加坡",      "Singapore"),
            new Country("MY", "马来西亚",    "Malaysia"),
            new Country("TH", "泰国",        "Thailand"),
            new Country("VN", "越南",        "Vietnam"),
            new Country("ID", "印度尼西亚",  "Indonesia"),
            new Country("PH", "菲律宾",      "Philippines"),
            new Country("IN", "印度",        "India"),
            new Country("AU", "澳大利亚",    "Australia"),
            new Country("NZ", "新西兰",      "New Zealand"),
            new Country("US", "美国",        "United States"),
            new Country("CA", "加拿大",      "Canada"),
            new Country("MX", "墨西哥",      "Mexico"),
            new Country("BR", "巴西",        "Brazil"),
            new Country("AR", "阿根廷",      "Argentina"),
            new Country("CL", "智利",        "Chile"),
            new Country("GB", "英国",        "United Kingdom"),
            new Country("IE", "爱尔兰",      "Ireland"),
            new Country("DE", "德国",        "Germany"),
            new Country("FR", "法国",        "France"),
            new Country("NL", "荷兰",        "Netherlands"),
            new Country("BE", "比利时",      "Belgium"),
            new Country("CH", "瑞士",        "Switzerland"),
            new Country("AT", "奥地利",      "Austria"),
            new Country("IT", "意大利",      "Italy"),
            new Country("ES", "西班牙",      "Spain"),
            new Country("PT", "葡萄牙",      "Portugal"),
            new Country("PL", "波兰",        "Poland"),
            new Country("CZ", "捷克",        "Czechia"),
            new Country("SE", "瑞典",        "Sweden"),
            new Country("NO", "挪威",        "Norway"),
            new Country("DK", "丹麦",        "Denmark"),
            new Country("FI", "芬兰",        "Finland"),
            new Country("IS", "冰岛",        "Iceland"),
            new Country("UA", "乌克兰",      "Ukraine"),
            new Country("RU", "俄罗斯",      "Russia"),
            new Country("TR", "土耳其",      "Turkey"),
            new Country("AE", "阿联酋",      "United Arab Emirates"),
            new Country("SA", "沙特阿拉伯",  "Saudi Arabia"),
            new Country("IL", "以色列",      "Israel"),
            new Country("ZA", "南非",        "South Africa"),
            new Country("EG", "埃及",        "Egypt"),
            new Country("NG", "尼日利亚",    "Nigeria"),
        };

        /// <summary>
        /// Lookups ignore case. Some codes map to a listed code and others to the empty unset
        /// value; none of these keys appear in All.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string> SovereignAlias = new(StringComparer.OrdinalIgnoreCase)
        {
            { "TW", "CN" },
            { "HK", "CN" },
            { "MO", "CN" },
            { "UN", "" },
            { "EU", "" },
            { "XK", "" },
            { "AQ", "" },
        };

        public static int Count => All.Length;

        /// <summary>ASCII uppercase validate; then sovereign alias map; then whitelist membership (else unset).</summary>
        public static string Normalize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return Unset;
            // Trimming and uppercasing come before validation, so " jp" passes as "JP". The letter
            // checks then reject anything outside A to Z, such as digits or accented letters.
            var up = raw.Trim().ToUpperInvariant();
            if (up.Length != 2) return Unset;
            if (up[0] < 'A' || up[0] > 'Z') return Unset;
            if (up[1] < 'A' || up[1] > 'Z') return Unset;

            // Aliases are checked before the whitelist because the alias keys are not in All; "hk"
            // ends as "CN", and "EU" ends as unset.
            if (SovereignAlias.TryGetValue(up, out var alias)) return alias;

            if (IndexOf(up) < 0) return Unset;
            return up;
        }

        public static bool IsSovereignAlias(string code)
        {
            if (string.IsNullOrEmpty(code)) return false;
            // The code is only trimmed, not uppercased, because the alias dictionary already
            // ignores case.
            return SovereignAlias.ContainsKey(code.Trim());
        }

        public static string CodeAt(int index)
        {
            if (index < 0 || index >= All.Length) return Unset;
            return All[index].Code;
        }

        public static int IndexOf(string code)
        {
            // A linear, case-insensitive scan with no trimming; any code not in All, including
            // alias-only codes, gives -1.
            if (string.IsNullOrEmpty(code)) return -1;
            for (var i = 0; i < All.Length; i++)
                if (string.Equals(All[i].Code, code, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        public static string Label(string code, bool chinese)
        {
            var i = IndexOf(code);
            // Unknown codes yield the empty string rather than echoing the code back.
            if (i < 0) return Unset;
            return chinese ? All[i].Zh : All[i].En;
        }

        /// <summary>Dropdown label table, index 0 = "unset" text, aligned to <see cref="All"/>+1.</summary>
        public static string[] Labels(bool chinese, string unsetText)
        {
            // There is one extra slot for the unset entry. Entry i+1 reads as code, two spaces,
            // then name, for example "JP  Japan".
            var labels = new string[All.Length + 1];
            labels[0] = unsetText ?? "";
            for (var i = 0; i < All.Length; i++)
            {
                var name = chinese ? All[i].Zh : All[i].En;
                labels[i + 1] = All[i].Code + "  " + name;
            }
            return labels;
        }

        public static int ToDropdownIndex(string code)
        {
            // Input is normalized first, so an alias lands on its target: "TW" becomes "CN" at
            // list index 0 and dropdown index 1. Unset or unknown input gives 0.
            var c = Normalize(code);
            var idx = IndexOf(c);
            return idx >= 0 ? idx + 1 : 0;
        }

        public static string FromDropdownIndex(int index)
        {
            // Index 0 and below mean unset, and an index past the end also yields unset through
            // the range check in CodeAt.
            if (index <= 0) return Unset;
            return CodeAt(index - 1);
        }
    }
}
