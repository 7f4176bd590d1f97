/*
 * TryDrawNameplate draws a viewer pawn's label on a plate bordered in its Twitch status colour and
 * returns true; for any other pawn it returns false and the patch lets the vanilla label draw.
 * GetPlateTexture builds a rounded-rectangle texture with a soft border and caches it by size and
 * colours.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;
using WorldOfRim.Pawns;

namespace WorldOfRim.UI
{
    public static class TwitchNameplateRenderer
    {
        public static bool TryDrawNameplate(Pawn pawn, Vector2 pos, float alpha)
        {
            if (!PawnBuilder.IsTwitchPawn(pawn)) return false;
            TwitchInfo info = TwitchPawnData.Instance.GetTwitchInfo(pawn);
            if (info == null) return false;

            GameFont oldFont = Text.Font;
            TextAnchor oldAnchor = Text.Anchor;
            Color oldColor = GUI.color;

            // The plate is the tiny-font label plus a margin, centred on pos.x with its top at pos.y.
            Text.Font = GameFont.Tiny;
            string label = pawn.LabelShort;
            Vector2 size = Text.CalcSize(label);
            int width = Mathf.RoundToInt(size.x) + 8;
            int height = Mathf.RoundToInt(size.y) + 2;
            Color border = TwitchStatusHelper.ToTabColor(TwitchStatusHelper.Parse(info.status));
            Texture2D plate = GetPlateTexture(width, height, new Color(0f, 0f, 0f, 0.6f), border, 4);
            Rect rect = new Rect(pos.x - width / 2f, pos.y, width, height);

            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.DrawTexture(rect, plate);
            Text.Anchor = TextAnchor.MiddleCenter;
            Widgets.Label(rect, label);

            GUI.color = oldColor;
            Text.Anchor = oldAnchor;
            Text.Font = oldFont;
            return true;
        }

        /// <summary>
        /// Textures are built once per key and stay in this static dictionary from then on.
        /// </summary>
        private static Dictionary<string, Texture2D> plateCache
            = new Dictionary<string, Texture2D>();

        private static Texture2D GetPlateTexture(int width, int height, Color bgColor, Color borderColor, int radius)
        {
            string key = string.Format("{0}_{1}_{2}_{3}_{4}", width, height, bgColor, borderColor, radius);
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
