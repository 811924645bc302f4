using System;
using Xunit;

namespace NOpus.Tests
{
    public class WebRtcAecTests
    {
        const int Rate = 16000, Frame = 160;

        static float[] Capture(WebRtcAec aec, float[] near)
        {
            float[] low = new float[Frame], high = new float[Frame];
            aec.ProcessCaptureAudio(near, new float[Frame], low, high);
            return low;
        }

        /// <summary>
        /// Runs a speech-like far end and its echo (half its level, delay samples later) through
        /// aec, over low background noise on both ends, as a real line has. Returns the echo cut
        /// over the last two seconds in dB and the frames flagged as echo.
        /// </summary>
        static (double cut, int echoFrames) CancelEcho(WebRtcAec aec, int delay)
        {
            var far = Signals.Speech(Rate, 6, 2000);
            var noise = Signals.Noise(far.Length, 10, 7);
            var near = Signals.Noise(far.Length, 10, 8);
            for (int i = 0; i < far.Length; i++)
            {
                far[i] += noise[i];
                if (i >= delay)
                    near[i] += 0.5f * far[i - delay];
            }
            var output = new float[far.Length];
            int echoFrames = 0;
            for (int start = 0; start < far.Length; start += Frame)
            {
                aec.ProcessRenderAudio(Signals.Slice(far, start, Frame));
                Capture(aec, Signals.Slice(near, start, Frame)).CopyTo(output, start);
                if (aec.StreamHasEcho)
                    echoFrames++;
            }
            double cut = Signals.Db(Signals.Rms(Signals.Slice(near, 4 * Rate, 2 * Rate)) /
                                    Signals.Rms(Signals.Slice(output, 4 * Rate, 2 * Rate)));
            return (cut, echoFrames);
        }

        [Fact]
        public void CancelsADelayedEcho()
        {
            var aec = new WebRtcAec(Rate);
            aec.MetricsEnabled = true;
            aec.DelayLoggingEnabled = true;
            var (cut, echoFrames) = CancelEcho(aec, 640); // 40 ms

            Assert.True(cut > 10, $"echo cut by {cut} dB");
            Assert.True(echoFrames > 0);
            // The echo is the far end at half its level: 6 dB of echo return loss.
            Assert.InRange(aec.GetMetrics().echo_return_loss.average, 4, 8);
            int median = -1, std = -1;
            aec.GetDelayMetrics(ref median, ref std);
            Assert.InRange(median, 30, 50);
        }

        [Fact]
        public void DelayCorrectionCoversALongerEchoPath()
        {
            var aec = new WebRtcAec(Rate);
            aec.DelayCorrectionEnabled = true;
            var (cut, _) = CancelEcho(aec, 1600); // 100 ms, beyond the normal filter
            Assert.True(cut > 10, $"echo cut by {cut} dB");
        }

        [Fact]
        public void ErrorPaths()
        {
            var aec = new WebRtcAec(Rate);
            Assert.Throws<InvalidOperationException>(() =>
                aec.ProcessCaptureAudio(new float[100], new float[100], new float[100], new float[100]));
            Assert.Throws<InvalidOperationException>(() => aec.GetMetrics());

            // Drift compensation off: a frame needs no drift value.
            aec.ProcessRenderAudio(new float[Frame]);
            Capture(aec, new float[Frame]);

            aec.DriftCompensationEnabled = true;
            Assert.Throws<InvalidOperationException>(() => Capture(aec, new float[Frame]));
            aec.StreamDriftSamples = 0;
            Capture(aec, new float[Frame]);
        }
    }
}
