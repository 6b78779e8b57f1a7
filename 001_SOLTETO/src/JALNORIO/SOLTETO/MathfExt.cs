/*
 * Extension methods that find the largest and smallest element of a float array in one linear
 * pass; e.g. {3, -1, 7} gives Max 7 and Min -1.
 */
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    internal static class MathfExt
    {

        public static float Max(this float[] values)
        {
            // Null or empty input returns 0, which a caller cannot tell apart from an array whose
            // extreme really is 0.
            if (values == null || values.Length == 0)
                return 0f;

            float max = values[0];
            for (int i = 1; i < values.Length; i++)
            {
                if (values[i] > max)
                    max = values[i];
            }

            return max;
        }


        public static float Min(this float[] values)
        {
            if (values == null || values.Length == 0)
                return 0f;

            float min = values[0];
            for (int i = 1; i < values.Length; i++)
            {
                if (values[i] < min)
                    min = values[i];
            }

            return min;
        }









    }
}
