// A stand-in for Unity: only the members the mod calls.
namespace UnityEngine
{
    public static class Mathf
    {
        public static float Round(float f) => (float)System.Math.Round(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    public struct Rect { }
}
