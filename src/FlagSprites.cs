/*
 * Looks up the flag image for a ladder entry's country code. The code is first normalised through
 * PcsrCountries, so aliases and invalid input resolve the same way as in the profile editor; the
 * image is then read from an embedded PNG named "PeakCSR.flags.<code in lower case>.png" through
 * the QrSprites loader. An unset code or a missing image gives null, and the ladder row then shows
 * no flag.
 */
namespace PeakCSR
{
    /// <summary>国家 / 地区旗帜图（排行榜行内）；无国家或无图时返回 null。</summary>
    public static class FlagSprites
    {
        private const string ResourcePrefix = "PeakCSR.flags.";

        /// <summary>按国家代码（如 "JP"）取旗帜 Sprite；未设置、不在白名单或缺图时为 null。</summary>
        public static UnityEngine.Sprite Get(string country)
        {
            string code = PcsrCountries.Normalize(country);
            if (string.IsNullOrEmpty(code)) return null;
            return QrSprites.LoadEmbeddedPng(ResourcePrefix + code.ToLowerInvariant() + ".png");
        }
    }
}
