/*
 * Checks the Speex wrappers: the echo canceller against a synthetic delayed echo, through both its
 * separate playback and capture calls and its combined call; the preprocessor's voice activity
 * flag on quiet noise and speech; and the release of native memory once objects are collected.
 * Signals are fed in fixed frames, and the results are judged afterwards by level ratios or flag
 * counts.
 */
using System;
using System.Linq;
using Xunit;

namespace NOpus.Tests
{
    public class SpeexTests
    {
        /// <summary>
        /// 160 samples is 10 ms at 16 kHz.
        /// </summary>
        const int Rate = 16000, Frame = 160;

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EchoCancellerCutsADelayedEcho(bool playbackAndCapture)
        {
            const int delay = 400; // two and a half frames
            var far = Signals.ToShort(Signals.Noise(Rate * 4, 8000, 1));
            var captured = new short[far.Length];
            // The capture is the far end 400 samples later at half amplitude, about 6 dB down; its
            // first 400 samples stay zero.
            for (int i = delay; i < far.Length; i++)
                captured[i] = (short)(far[i - delay] / 2);

            var canceller = new SpeexEchoCanceller(Frame, 1600);
            canceller.SetSampleRate(Rate);
            var output = new short[far.Length];
            // Four seconds is 64000 samples, exactly 400 frames, so every slice is a full frame.
            for (int start = 0; start < far.Length; start += Frame)
            {
                var play = Signals.Slice(far, start, Frame);
                var rec = Signals.Slice(captured, start, Frame);
                var cleaned = new short[Frame];
                // Both styles are run: the playback frame is queued before its capture, or a
                // single call takes both at once; warning 612 is the obsolete-member warning the
                // combined call raises.
                if (playbackAndCapture)
                {
                    canceller.EchoPlayback(play);
                    canceller.EchoCapture(rec, ref cleaned);
                }
                else
                {
#pragma warning disable 612
                    canceller.EchoCancellation(rec, play, ref cleaned);
#pragma warning restore 612
                }
                Array.Copy(cleaned, 0, output, start, Frame);
            }

            // Only the final second is measured, after the canceller has had three seconds to
            // adapt; a cut above 10 dB means the output is below about a third of the echo's RMS.
            int lastSecond = far.Length - Rate;
            double cut = Signals.Db(Signals.Rms(Signals.Slice(captured, lastSecond, Rate)) /
                                    Signals.Rms(Signals.Slice(output, lastSecond, Rate)));
            Assert.True(cut > 10, $"echo cut by {cut} dB");
        }

        [Fact]
        public void PreprocessorVadFlagsSpeechAndNotSilence()
        {
            const int frame = 320;
            // Noise of amplitude 3 on the 16-bit scale is near silence; two seconds give 100
            // frames of 320.
            var silence = Signals.ToShort(Signals.Noise(Rate * 2, 3, 2));
            var speech = Signals.ToShort(Signals.Speech(Rate, 1, 10000));
            var preprocessor = new SpeexPreprocessor(frame, Rate);
            preprocessor.SetVAD(true);

            // The first ten frames only update the noise estimate and return no flag.
            for (int start = 0; start < 10 * frame; start += frame)
                preprocessor.EstimateUpdate(Signals.Slice(silence, start, frame));
            // Silence frames 10 to 49 are checked, then 50 speech frames, then silence frames 50
            // to 99.
            var before = Enumerable.Range(10, 40).Select(f => preprocessor.Run(Signals.Slice(silence, f * frame, frame))).ToArray();
            var during = Enumerable.Range(0, 50).Select(f => preprocessor.Run(Signals.Slice(speech, f * frame, frame))).ToArray();
            var after = Enumerable.Range(50, 50).Select(f => preprocessor.Run(Signals.Slice(silence, f * frame, frame))).ToArray();

            Assert.DoesNotContain(true, before);
            // Up to ten misses are allowed, although the speech signal is itself switched off
            // every other 125 ms.
            Assert.True(during.Count(v => v) >= 40, $"{during.Count(v => v)} of 50 speech frames flagged");
            // Only the last 25 frames after speech are checked, giving the flag half a second to
            // drop.
            Assert.DoesNotContain(true, after.Skip(25));
        }

        [Fact]
        public void CollectedStatesFreeTheirNativeMemory()
        {
            // Each pair holds about a quarter of a megabyte of native state, so the 750 pairs
            // after the baseline would grow the process by some 200 MB if they were left behind.
            long start = 0;
            // The reading at the 50th pair is the baseline; the collection at every further 50th
            // keeps memory from piling up between checks.
            for (int i = 1; i <= 800; i++)
            {
                // The objects are never stored, so they become unreachable at once and only their
                // finalizers can give back the native state.
                new SpeexEchoCanceller(Frame, 16000).SetSampleRate(Rate);
                new SpeexPreprocessor(2048, Rate).SetVAD(true);
                if (i == 50) start = CollectedResidentBytes();
                else if (i % 50 == 0) CollectedResidentBytes();
            }
            long growth = CollectedResidentBytes() - start;
            // 100 << 20 is 100 MiB, half of the growth expected if nothing were freed.
            Assert.True(growth < 100 << 20, $"grew by {growth >> 20} MB");
        }

        static long CollectedResidentBytes()
        {
            // Waiting for pending finalizers lets collected objects release native memory before
            // the working set is read.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return System.Diagnostics.Process.GetCurrentProcess().WorkingSet64;
        }
    }
}
