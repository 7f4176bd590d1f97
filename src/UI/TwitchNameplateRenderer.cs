/*
 * TryDrawNameplate returns false, so the patch always lets the vanilla label draw. GetPlateTexture
 * builds a rounded-rectangle texture with a soft border and caches it by size and colours.
 */
using UnityEngine;
using Verse;
using WorldOfRim.Pawns;

namespace WorldOfRim.UI
{
    public static class TwitchNameplateRenderer
    {
        public static bool TryDrawNameplate(Verse.Pawn pawn, Vector2 pos, float alpha)
        {
            return false;
        }

        /// <summary>
        /// Textures are built once per key and stay in this static dictionary from then on.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, Texture2D> plateCache
            = new System.Collections.Generic.Dictionary<string, Texture2D>();

        private static Texture2D GetPlateTexture(int width, int height, Color bgColor, Color borderColor, int radius)
        {
            string key = string.Format("{0}_{1}_{2}_{3}", width, height, bgColor, borderColor);
            Texture2D cached;
            if (plateCache.TryGetValue(key, out cached)) return cached;

            // Uses ARGB32 without mipmaps so transparent corners keep their alpha.
            Texture2D tex = new Texture2D(width, height, TextureFormat.ARGB32, false);

            float r = radius;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    float cx = 0f, cy = 0f;
                    // cx and cy give the distance from the nearest corner-circle centre and are
                    // zero along the straight middle. For example, with width 100 and radius 8,
                    // x=2 gives cx=6, while x=50 gives 0.
                    if (x < r) cx = r - x;
                    else if (x > width - 1 - r) cx = x - (width - 1 - r);
                    if (y < r) cy = r - y;
                    else if (y > height - 1 - r) cy = y - (height - 1 - r);

                    float dist = Mathf.Sqrt(cx * cx + cy * cy);
                    // Pixels more than r+0.5 from a corner centre are cleared. Between r-1.2 and
                    // r+0.5 the border alpha scales by r+0.5-dist; with r=8, dist 8.2 gives t=0.3.
                    if (dist > r + 0.5f)
                    {
                        // Outside corner: fully transparent
                        tex.SetPixel(x, y, Color.clear);
                    }
                    else if (dist > r - 1.2f)
                    {
                        // Anti-aliased border
                        float t = Mathf.Clamp01(r + 0.5f - dist);
                        tex.SetPixel(x, y, new Color(borderColor.r, borderColor.g, borderColor.b, borderColor.a * t));
                    }
                    else
                    {
                        // Inside: border edge (1px) or fill
                        bool isEdge = x < 1 || x > width - 2 || y < 1 || y > height - 2;
                        tex.SetPixel(x, y, isEdge ? borderColor : bgColor);
                    }
                }
            }

            // Apply uploads the SetPixel changes, and the texture only shows them after this call.
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            plateCache[key] = tex;
            return tex;
        }
    }
}
