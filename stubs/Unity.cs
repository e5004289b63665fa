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

        public static Color white => new Color { r = 1f, g = 1f, b = 1f, a = 1f };
    }
}
