// Stand-in for Resonite's Elements.Core: only the value types that the mod uses.
namespace Elements.Core
{
    public readonly record struct float2(float x, float y)
    {
        public static float2 Zero => default;
    }

    public readonly record struct colorX(float r, float g, float b, float a = 1f);
}
