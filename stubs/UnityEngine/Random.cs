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

        // A point on the unit sphere, from a random direction in the cube, rejected outside the ball.
        public static Vector3 onUnitSphere
        {
            get
            {
                Vector3 v;
                do
                {
                    v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                }
                while (v.sqrMagnitude > 1f || v.sqrMagnitude < 1e-6f);
                return v.normalized;
            }
        }

        // A point spread evenly over the disc of radius 1.
        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = Range(0f, 2f * (float)System.Math.PI);
                float distance = (float)System.Math.Sqrt(value);
                return new Vector2(distance * (float)System.Math.Cos(angle), distance * (float)System.Math.Sin(angle));
            }
        }
    }
}
