/*
 * Holds the fixed biome table with a Chinese label, an English label and a one-character signature
 * code per biome, and answers index, label and signature lookups against it; array position is the
 * biome index every method uses.
 */
using System;

namespace PeakCSR
{
    public static class PcsrBiomes
    {
        public struct Biome
        {
            public string Zh;
            public string En;
            public char Sig;

            public Biome(string zh, string en, char sig)
            {
                Zh = zh;
                En = en;
                Sig = sig;
            }
        }

        public static readonly Biome[] All = new Biome[]
        {
            new Biome("海岸", "SHORE", 'S'),
            new Biome("雨林", "TROPICS", 'T'),
            new Biome("森蕈", "ROOTS", 'R'),
            new Biome("雪山", "ALPINE", 'A'),
            new Biome("方山", "MESA", 'M'),
            new Biome("火山", "CALDERA", 'V'),
            new Biome("熔炉", "THE KILN", 'K'),
            new Biome("雾沼", "GLOOM", 'G'),
            new Biome("城塞", "THE CITADEL", 'W'),
            new Biome("顶峰", "PEAK", 'P'),
            new Biome("天底", "NADIR", 'N'),
        };

        public static int Count { get { return All.Length; } }

        /// <summary>
        /// Out-of-range indexes yield an empty string instead of throwing.
        /// </summary>
        public static string Label(int index, bool chinese)
        {
            if (index < 0 || index >= All.Length) return "";
            return chinese ? All[index].Zh : All[index].En;
        }

        /// <summary>
        /// Builds a fresh array on each call, so callers may change it without touching the table.
        /// </summary>
        public static string[] Labels(bool chinese)
        {
            string[] labels = new string[All.Length];
            for (int i = 0; i < All.Length; i++)
                labels[i] = chinese ? All[i].Zh : All[i].En;
            return labels;
        }

        /// <summary>
        /// Returns the first biome whose Sig equals sig, or -1 when none does.
        /// </summary>
        public static int IndexOfSig(char sig)
        {
            for (int i = 0; i < All.Length; i++)
                if (All[i].Sig == sig) return i;
            return -1;
        }

        /// <summary>
        /// Only tests whether the biome's Sig character occurs anywhere in the signature, ignoring
        /// order and repeats. Example: "STR" contains index 1 (TROPICS, 'T') but not index 3
        /// (ALPINE, 'A').
        /// </summary>
        public static bool SignatureContains(string biomeSignature, int biomeIndex)
        {
            if (string.IsNullOrEmpty(biomeSignature)) return false;
            if (biomeIndex < 0 || biomeIndex >= All.Length) return false;
            char sig = All[biomeIndex].Sig;
            return biomeSignature.IndexOf(sig) >= 0;
        }
    }
}
