/*
 * Computes repeatable timing values from a seed or from elapsed seconds: an excerpt pick that
 * avoids the previous choice, ride angles and eye blinks.
 */
namespace CircusLabyrinth
{
    public static class CircusTiming
    {
        public static int ChooseExcerpt(int seed, int count, int previous = -1)
        {
            if (count < 1) throw new System.ArgumentOutOfRangeException(nameof(count));
            var random = new System.Random(unchecked(seed ^ 980726053));
            if (count == 1) return 0;
            if (previous < 0 || previous >= count) return random.Next(count);
            // Drawing from count - 1 and shifting draws at or above previous skips that index;
            // with count 4 and previous 1, draws 0, 1, 2 give 0, 2, 3.
            int draw = random.Next(count - 1);
            return draw >= previous ? draw + 1 : draw;
        }

        public static float RideAngle(double seconds, bool wheel)
        {
            double degreesPerSecond = wheel ? 2.7 : 3.6;
            return (float)((seconds * degreesPerSecond % 360.0 + 360.0) % 360.0);
        }

        public static float EyeOpening(double seconds, int index)
        {
            double period = 6.4 + index % 7 * 0.7;
            double time = ((seconds + index * 1.77) % period + period) % period;
            // A blink covers the first 0.24 s of each period and dips to 0.04 at its midpoint.
            if (!(time > 0.24)) return (float)(1.0 - 0.96 * System.Math.Sin(System.Math.PI * time / 0.24));
            return 1f;
        }
    }
}
