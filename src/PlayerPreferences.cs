/*
 * Stores a player's favourite and disliked biome indices and a country code, with -1 meaning no
 * biome and empty meaning no country. The setters and Normalize keep one rule: a biome cannot be
 * both favourite and disliked, and the favourite always wins a clash.
 */
namespace PeakCSR
{
    /// <summary>
    /// Account-scope biome likes/dislikes + profile country.
    /// </summary>
    public sealed class PlayerPreferences
    {
        /// <summary>-1 = no favourite biome.</summary>
        public int FavoriteBiome = -1;

        /// <summary>-1 = no disliked biome.</summary>
        public int DislikedBiome = -1;

        /// <summary>Normalized 2-letter country / region code, or <see cref="PcsrCountries.Unset"/>.</summary>
        public string Country = "";

        /// <summary>
        /// Valid indices run from 0 to PcsrBiomes.Count minus one.
        /// </summary>
        public static bool IsValidBiome(int index) => index >= 0 && index < PcsrBiomes.Count;

        public void Reset()
        {
            FavoriteBiome = -1;
            DislikedBiome = -1;
            Country = "";
        }

        public void Normalize()
        {
            if (!IsValidBiome(FavoriteBiome)) FavoriteBiome = -1;
            if (!IsValidBiome(DislikedBiome)) DislikedBiome = -1;
            // Example: a favourite of 2 and a disliked of 2 after loading leaves the favourite at
            // 2 and clears the disliked biome to -1.
            if (FavoriteBiome >= 0 && FavoriteBiome == DislikedBiome)
                DislikedBiome = -1; // favorite wins
            Country = PcsrCountries.Normalize(Country);
        }

        public void SetCountry(string code)
        {
            Country = PcsrCountries.Normalize(code);
        }

        /// <summary>Set/clear favorite (-1 clears). Favorite displaces the same biome as disliked.</summary>
        public bool SetFavorite(int index)
        {
            // Any invalid index clears the favourite instead of being rejected. The true return
            // reports only that a matching disliked biome was cleared.
            if (index < 0 || !IsValidBiome(index)) index = -1;
            FavoriteBiome = index;
            if (FavoriteBiome >= 0 && FavoriteBiome == DislikedBiome)
            {
                DislikedBiome = -1;
                return true;
            }
            return false;
        }

        /// <summary>Set/clear disliked (-1 clears). Rejects the favorite biome.</summary>
        public bool SetDisliked(int index)
        {
            if (index != -1 && !IsValidBiome(index)) return false;
            // Unlike SetFavorite, an invalid index or the current favourite is refused and nothing
            // changes; -1 is always accepted and clears the dislike.
            if (index >= 0 && index == FavoriteBiome) return false;
            DislikedBiome = index;
            return true;
        }
    }
}
