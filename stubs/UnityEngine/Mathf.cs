// Stand-in for the Unity engine's UnityEngine.Mathf: only the members QuaroLia calls.
namespace UnityEngine
{
    public static class Mathf
    {
        public static int Abs(int value)
        {
            return System.Math.Abs(value);
        }

        public static int Max(int a, int b)
        {
            return System.Math.Max(a, b);
        }
    }
}
