/*
 * Checks the WebRTC wrappers on synthetic signals: the high-pass filter, voice detection, noise
 * suppression, the older gain control in adaptive digital, fixed digital and adaptive analog
 * modes, the newer gain control feeding the older one, and a two-band split and merge at 32 kHz.
 * ByFrame cuts a signal into whole frames, runs a callback on each and joins what the callbacks
 * return, and GainDb compares one-second windows of output and input. Several callbacks change the
 * sliced frame in place and return it, which leaves the source array unchanged because each slice
 * is a new array.
 */
using System;
using System.Linq;
using Xunit;

namespace NOpus.Tests
{
    public class WebRtcTests
    {
        const int Rate = 16000, Frame = 160;

        /// <summary>Runs process on each whole frame of x and joins what it returns.</summary>
        static TOut[] ByFrame<TIn, TOut>(TIn[] x, Func<TIn[], TOut[]> process, int frame = Frame)
        {
            // Integer division drops any remainder; 32000 samples give 200 frames of 160.
            return Enumerable.Range(0, x.Length / frame)
                .SelectMany(f => process(Signals.Slice(x, f * frame, frame))).ToArray();
        }

        /// <summary>
        /// Compares RMS over one-second window number second; second 1 covers samples 16000 to
        /// 31999, and a positive result means the output is louder.
        /// </summary>
        static double GainDb(short[] output, short[] input, int second)
        {
            return Signals.Db(Signals.Rms(Signals.Slice(output, second * Rate, Rate)) /
                              Signals.Rms(Signals.Slice(input, second * Rate, Rate)));
        }

        [Fact]
        public void HpfRemovesDcAndLowFrequenciesAndPassesSpeechBand()
        {
            // A 15 Hz tone of amplitude 3000 is lifted by a DC offset of 2000.
            var low = Signals.ToShort(Signals.Tone(Rate, 15, 3000, 2 * Rate).Select(v => v + 2000).ToArray());
            var tone = Signals.ToShort(Signals.Tone(Rate, 1000, 10000, 2 * Rate));
            var hpf = new WebRtcHpf(Rate);
            var lowOut = ByFrame(low, frame => { hpf.ProcessCaptureAudio(frame); return frame; });
            // A fresh filter keeps the tone run free of state left by the low-frequency run.
            hpf = new WebRtcHpf(Rate);
            var toneOut = ByFrame(tone, frame => { hpf.ProcessCaptureAudio(frame); return frame; });

            // Second 1 is measured after a second of settling; -30 dB is about 3 percent of the
            // input amplitude.
            Assert.True(GainDb(lowOut, low, 1) < -30, $"low end kept at {GainDb(lowOut, low, 1)} dB");
            Assert.InRange(GainDb(toneOut, tone, 1), -1, 1);
            // 161 samples, one more than a frame, must be refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => hpf.ProcessCaptureAudio(new short[161]));
        }

        [Fact]
        public void VadTellsSpeechFromSilence()
        {
            var silence = Signals.ToShort(Signals.Noise(Rate, 3, 3));
            var speech = Signals.ToShort(Signals.Speech(Rate, 1, 8000));
            var vad = new WebRtcVad(Frame, Rate);
            // One second each of silence, speech and silence gives 300 flags of 10 ms each.
            var voiced = ByFrame(silence.Concat(speech).Concat(silence).ToArray(),
                frame => new[] { vad.Process(frame) });

            // Frames 50 to 99 are quiet after 50 frames of start-up, frames 100 to 199 are speech
            // with more than 90 flagged, and frames from 250 on are the last half second of
            // trailing silence.
            Assert.DoesNotContain(true, voiced.Skip(50).Take(50));
            Assert.True(voiced.Skip(100).Take(100).Count(v => v) > 90);
            Assert.DoesNotContain(true, voiced.Skip(250));
            // 150 samples is not an accepted frame size.
            Assert.Throws<ArgumentException>(() => new WebRtcVad(150, Rate));
        }

        [Fact]
        public void NsLowersNoiseAndKeepsSpeech()
        {
            var speech = Signals.Speech(Rate, 1, 10000);
            var input = Signals.Noise(3 * Rate, 1000, 5);
            for (int i = 0; i < speech.Length; i++)
                input[2 * Rate + i] += speech[i];
            var ns = new WebRtcNs(Rate, WebRtcNs.Level.NsMedium);
            var output = ByFrame(input, frame =>
            {
                float[] low = new float[Frame], high = new float[Frame];
                // Each frame is analysed before it is processed; the high band is given zeros and
                // only the low-band output is kept.
                ns.AnalyzeLBand(frame);
                ns.ProcessBands(frame, new float[Frame], low, high);
                return low;
            });

            double noiseCut = Signals.Db(Signals.Rms(Signals.Slice(input, Rate, Rate)) / Signals.Rms(Signals.Slice(output, Rate, Rate)));
            // Second 2 of the output is compared with the clean speech alone, so it must stay
            // within 3 dB of that speech.
            double speechKept = Signals.Db(Signals.Rms(Signals.Slice(output, 2 * Rate, Rate)) / Signals.Rms(speech));
            Assert.True(noiseCut > 6, $"noise cut by {noiseCut} dB");
            Assert.InRange(speechKept, -3, 3);
            Assert.InRange(ns.GetPriorSpeechProbability(), 0, 1);
            Assert.Throws<ArgumentException>(() => ns.AnalyzeLBand(new float[150]));
        }

        /// <summary>One frame through the old AGC; in analog mode the level is handed back first.</summary>
        static short[] AgcFrame(WebRtcAgc agc, short[] frame)
        {
            if (agc.ModeSetting == WebRtcAgc.Mode.kAdaptiveAnalog)
                agc.AnalogCaptureLevel = agc.AnalogCaptureLevel;
            // The high band is zeros and only the low-band output is returned.
            short[] high = new short[Frame], outLow = new short[Frame], outHigh = new short[Frame];
            agc.AnalyzeCaptureAudio(frame, high);
            agc.ProcessCaptureAudio(frame, high, outLow, outHigh);
            return outLow;
        }

        [Fact]
        public void AgcAdaptiveDigitalRaisesQuietSpeech()
        {
            var quiet = Signals.ToShort(Signals.Speech(Rate, 6, 1000));
            var agc = new WebRtcAgc(Rate);
            // One render frame is given before capture starts.
            agc.ProcessRenderAudio(Signals.Slice(quiet, 0, Frame));
            var output = ByFrame(quiet, frame => AgcFrame(agc, frame));
            // The gain in second 5 must beat second 0 by more than 3 dB, showing the gain rises
            // over time.
            Assert.True(GainDb(output, quiet, 5) > GainDb(output, quiet, 0) + 3, $"gain {GainDb(output, quiet, 5)} dB");
        }

        [Fact]
        public void AgcFixedDigitalAppliesCompressionGain()
        {
            // A 300-amplitude tone raised by 20 dB, a factor of 10, reaches 3000 and stays far
            // from clipping.
            var tone = Signals.ToShort(Signals.Tone(Rate, 500, 300, 2 * Rate));
            var agc = new WebRtcAgc(Rate, agcMode: WebRtcAgc.Mode.kFixedDigital);
            agc.CompressionGainDb = 20;
            var output = ByFrame(tone, frame => AgcFrame(agc, frame));
            Assert.InRange(GainDb(output, tone, 1), 19, 21);
        }

        [Fact]
        public void AgcAdaptiveAnalogMovesTheCaptureLevel()
        {
            var quiet = Signals.ToShort(Signals.Speech(Rate, 6, 1000));
            var agc = new WebRtcAgc(Rate, agcMode: WebRtcAgc.Mode.kAdaptiveAnalog);
            // Capture processing before any analog level has been set throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() =>
                agc.ProcessCaptureAudio(new short[Frame], new short[Frame], new short[Frame], new short[Frame]));
            // Starting from 128, six seconds of quiet speech must push the level above it.
            agc.AnalogCaptureLevel = 128;
            ByFrame(quiet, frame => AgcFrame(agc, frame));
            Assert.True(agc.AnalogCaptureLevel > 128, $"level {agc.AnalogCaptureLevel}");
            // 32 is outside the accepted range for the target level.
            Assert.Throws<ArgumentOutOfRangeException>(() => agc.TargetLevelDbfs = 32);
        }

        [Fact]
        public void NewAgcRaisesTheOldAgcGainOnQuietSpeech()
        {
            var quiet = Signals.ToShort(Signals.Speech(Rate, 6, 4000));
            var agc = new WebRtcAgc(Rate);
            var newAgc = new WebRtcNewAgc(agc, Rate);
            // A mic level ceiling below full scale lets the compression pass its usual 12 dB. The
            // level is set first: one above the ceiling would raise the ceiling again.
            newAgc.SetLevel(100);
            newAgc.SetMaxLevel(170);
            var output = ByFrame(quiet, frame =>
            {
                // Per frame the new control analyses and processes the frame first, and its result
                // then passes through the older control, whose low band is returned.
                newAgc.AnalyzePreProcessAudio(frame);
                newAgc.ProcessAudio(frame);
                Assert.InRange(newAgc.VoiceProbability(), 0, 1);
                return AgcFrame(agc, frame);
            });
            Assert.True(GainDb(output, quiet, 5) > GainDb(output, quiet, 0) + 3, $"gain {GainDb(output, quiet, 5)} dB");
            Assert.True(GainDb(output, quiet, 5) > 13, $"gain {GainDb(output, quiet, 5)} dB");

            // Muting is toggled both ways and read back each time.
            newAgc.SetCaptureMuted(true);
            Assert.True(newAgc.CaptureMuted());
            newAgc.SetCaptureMuted(false);
            Assert.False(newAgc.CaptureMuted());
        }

        [Fact]
        public void SplittingFilterSplitsAndMergesA32kHzSignal()
        {
            // 320 samples is 10 ms at 32 kHz, split into two bands of 160.
            const int rate = 32000, frame = 320;
            var filter = new WebRtcSplittingFilterTwoBands();
            double lowEnergy = 0, highEnergy = 0;
            // The closure adds each frame's band RMS to running totals shared across all calls of
            // ByFrame.
            Func<short[], short[]> splitAndMerge = input =>
            {
                short[] low = new short[frame / 2], high = new short[frame / 2], merged = new short[frame];
                filter.AnalysisQMF(input, low, high);
                lowEnergy += Signals.Rms(low);
                highEnergy += Signals.Rms(high);
                filter.SynthesisQMF(low, high, merged);
                return merged;
            };

            // A 1 kHz tone goes to the low band, an 11 kHz tone to the high band.
            var tones = Signals.ToShort(Signals.Tone(rate, 1000, 8000, rate).Zip(Signals.Tone(rate, 11000, 8000, rate), (a, b) => a + b).ToArray());
            var merged = ByFrame(tones, splitAndMerge, frame);
            // The merged signal must keep the input's level within half a decibel.
            Assert.InRange(Signals.Db(Signals.Rms(merged) / Signals.Rms(tones)), -0.5, 0.5);
            // Both tones have the same amplitude, so the summed band levels must lie within 1 dB
            // of each other.
            Assert.InRange(Signals.Db(lowEnergy / highEnergy), -1, 1);

            // The filter delays speech by a few samples.
            var speech = Signals.ToShort(Signals.Speech(rate, 1, 8000));
            merged = ByFrame(speech, splitAndMerge, frame);
            // For lags 0 to 7, speech sample i is compared with merged sample i + lag, and the
            // smallest error relative to the speech RMS is kept; -20 dB means an error under a
            // tenth of the signal.
            double bestErrorDb = Enumerable.Range(0, 8).Min(lag => Signals.Db(
                Signals.Rms(speech.Take(rate - lag).Select((v, i) => (float)(v - merged[i + lag])).ToArray()) / Signals.Rms(speech)));
            Assert.True(bestErrorDb < -20, $"error {bestErrorDb} dB at best");

            // The high-band output is one sample short here, and the merged buffer below two
            // short; both must be refused.
            Assert.Throws<ArgumentException>(() => filter.AnalysisQMF(new short[frame], new short[frame / 2], new short[frame / 2 - 1]));
            Assert.Throws<ArgumentException>(() => filter.SynthesisQMF(new short[frame / 2], new short[frame / 2], new short[frame - 2]));
        }
    }
}
