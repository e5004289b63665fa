// Stand-in for the game: the UnityEngine types that the mod calls, holding plain data and drawing nothing.
namespace UnityEngine
{
    public class Texture2D
    {
        public readonly byte[] bytes;

        public Texture2D(byte[] bytes)
        {
            this.bytes = bytes;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
    }
}
