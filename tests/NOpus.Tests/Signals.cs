using System;
using System.Linq;

namespace NOpus.Tests
{
    /// <summary>
    /// Test signals and level measures. Sample values are on the 16-bit scale unless a method
    /// says otherwise.
    /// </summary>
    static class Signals
    {
        public static float[] Tone(int rate, double freq, double amplitude, int count)
        {
            return Enumerable.Range(0, count)
                .Select(i => (float)(amplitude * Math.Sin(2 * Math.PI * freq * i / rate))).ToArray();
        }

        public static float[] Noise(int count, double amplitude, int seed)
        {
            var random = new Random(seed);
            return Enumerable.Range(0, count).Select(_ => (float)(amplitude * (2 * random.NextDouble() - 1))).ToArray();
        }

        /// <summary>
        /// A voiced-speech stand-in: a pulse train gliding between 100 and 200 Hz through three
        /// formant resonators, switched on and off at a syllable rate of 4 Hz (125 ms of sound, 125
        /// ms of silence, starting with sound). Scaled so its peak is the given amplitude.
        /// </summary>
        public static float[] Speech(int rate, double seconds, double amplitude)
        {
            int count = (int)(rate * seconds);
            var x = new double[count];
            double phase = 0;
            for (int i = 0; i < count; i++)
            {
                double t = (double)i / rate;
                phase += (150 + 50 * Math.Sin(2 * Math.PI * 0.7 * t)) / rate;
                if (phase >= 1)
                {
                    phase -= 1;
                    x[i] = 1;
                }
            }
            foreach (var (formant, bandwidth) in new[] { (500.0, 80.0), (1500.0, 120.0), (2500.0, 160.0) })
            {
                double r = Math.Exp(-Math.PI * bandwidth / rate);
                double a1 = 2 * r * Math.Cos(2 * Math.PI * formant / rate), a2 = -r * r;
                double y1 = 0, y2 = 0;
                for (int i = 0; i < count; i++)
                {
                    double y = x[i] + a1 * y1 + a2 * y2;
                    y2 = y1;
                    y1 = y;
                    x[i] = y;
                }
            }
            for (int i = 0; i < count; i++)
                x[i] *= Math.Sin(2 * Math.PI * 4 * i / rate) > 0 ? 1 : 0;
            double scale = amplitude / x.Max(Math.Abs);
            return x.Select(v => (float)(v * scale)).ToArray();
        }

        public static short[] ToShort(float[] x)
        {
            return x.Select(v => (short)Math.Clamp(Math.Round(v), short.MinValue, short.MaxValue)).ToArray();
        }

        public static T[] Slice<T>(T[] x, int start, int count) => x.Skip(start).Take(count).ToArray();

        public static double Rms(float[] x) => Math.Sqrt(x.Average(v => (double)v * v));

        public static double Rms(short[] x) => Math.Sqrt(x.Average(v => (double)v * v));

        public static double Db(double ratio) => 20 * Math.Log10(ratio);
    }
}
