/*
 * One rendered texture waiting for upload: the PNG bytes with the mod and def it belongs to.
 * TextureExtractor fills it; SupabaseClient.InsertTextureBatch writes its metadata row.
 */
namespace WorldOfRim.Infrastructure
{
    public class TextureData
    {
        public long ModId;
        public string ModName;
        public string DefName;
        public string Category;
        /// <summary>north, south, east or west; null for an undirected texture.</summary>
        public string Direction;
        public byte[] PngBytes;
        public int OriginalWidth;
        public int OriginalHeight;
    }
}
