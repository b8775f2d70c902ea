// Stand-in for TextMeshPro's font asset and settings (com.unity.textmeshpro): TMP_FontAsset, TMP_Settings.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
        public int atlasPadding { get; set; } = 9;
    }

    public static class TMP_Settings
    {
        private static TMP_FontAsset defaultFont;
        /// <summary>
        /// Created empty on first use, not read from TMP Settings.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset => defaultFont ??= new TMP_FontAsset { name = "LiberationSans SDF" };
    }
}
