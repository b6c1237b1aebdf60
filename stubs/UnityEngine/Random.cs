// Stand-in for Unity's Random: one seeded generator for the whole program.
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random generator = new System.Random(0);

        public static void InitState(int seed) => generator = new System.Random(seed);

        public static float value => (float)generator.NextDouble();

        // Like Unity: the float range includes max, the int range leaves it out.
        public static float Range(float min, float max) => min + (max - min) * value;

        public static int Range(int min, int max) => max <= min ? min : generator.Next(min, max);

        // Uniform over the disc of radius 1.
        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = generator.NextDouble() * 2.0 * System.Math.PI;
                double radius = System.Math.Sqrt(generator.NextDouble());
                return new Vector2((float)(radius * System.Math.Cos(angle)), (float)(radius * System.Math.Sin(angle)));
            }
        }
    }
}
