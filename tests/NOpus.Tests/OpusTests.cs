/*
 * Checks the Opus encoder and decoder wrappers with synthetic signals: a 16 kHz mono speech round
 * trip judged by correlation, packet size rising with bitrate, a 48 kHz stereo float round trip
 * held inside full scale, header queries on one real packet, and rejected arguments and states.
 * Encode cuts a signal into 320-sample frames and returns each packet trimmed to its encoded
 * length. Each packet is handed to the decoder with SetNewArrivedPacket before the DecodePacket
 * call that turns it back into samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace NOpus.Tests
{
    public class OpusTests
    {
        /// <summary>
        /// 320 samples is 20 ms at 16 kHz.
        /// </summary>
        const int Rate = 16000, Frame = 320;

        static List<byte[]> Encode(OpusEncoder encoder, short[] input)
        {
            var packets = new List<byte[]>();
            // Only whole frames are encoded; a remainder shorter than 320 samples is left out.
            for (int start = 0; start + Frame <= input.Length; start += Frame)
            {
                var output = new byte[4000];
                int length = encoder.EncodeFrame(Signals.Slice(input, start, Frame), Frame, ref output);
                // Take(length) trims the 4000-byte buffer down to the bytes the encoder wrote.
                packets.Add(output.Take(length).ToArray());
            }
            return packets;
        }

        [Fact]
        public void MonoRoundTripMatchesTheInputAndBitrateSetsThePacketSize()
        {
            // Two seconds at 16 kHz is 32000 samples, exactly 100 frames.
            var input = Signals.ToShort(Signals.Speech(Rate, 2, 12000));
            var encoder = new OpusEncoder(Rate, 1, OpusEncoder.Application.VOIP);
            encoder.SetBitrate(32000);
            encoder.SetComplexity(5);
            encoder.SetSignal(OpusEncoder.Signal.VOICE);
            var decoder = new OpusDecoder(Rate, 1);
            var decoded = new List<short>();
            foreach (var packet in Encode(encoder, input))
            {
                decoder.SetNewArrivedPacket(packet);
                short[] pcm = null;
                // Every packet must decode to exactly one 320-sample frame.
                Assert.Equal(Frame, decoder.DecodePacket(ref pcm));
                decoded.AddRange(pcm);
            }

            // The best normalised correlation over the codec's delay.
            double best = 0;
            // Lags of 0 to 479 samples, up to 30 ms, are tried because the decoded audio trails
            // the input; input sample i is paired with decoded sample i + lag until the decoded
            // list runs out.
            for (int lag = 0; lag < 480; lag++)
            {
                double xy = 0, xx = 0, yy = 0;
                for (int i = 0; i + lag < decoded.Count; i++)
                {
                    xy += (double)input[i] * decoded[i + lag];
                    xx += (double)input[i] * input[i];
                    yy += (double)decoded[i + lag] * decoded[i + lag];
                }
                // xy / sqrt(xx * yy) is 1 for identical shapes at any level, so the test checks
                // waveform shape, not loudness.
                best = Math.Max(best, xy / Math.Sqrt(xx * yy));
            }
            Assert.True(best > 0.9, $"correlation {best}");

            // New encoders are used so the earlier bitrate and complexity settings do not carry
            // over.
            var low = new OpusEncoder(Rate, 1, OpusEncoder.Application.VOIP);
            low.SetBitrate(8000);
            var high = new OpusEncoder(Rate, 1, OpusEncoder.Application.VOIP);
            high.SetBitrate(64000);
            double lowBytes = Encode(low, input).Average(p => p.Length);
            double highBytes = Encode(high, input).Average(p => p.Length);
            // At 20 ms a 64 kb/s packet is nominally 160 bytes and an 8 kb/s packet 20 bytes, a
            // ratio of 8; the test asks only for more than 3.
            Assert.True(highBytes > 3 * lowBytes, $"{lowBytes} vs {highBytes} bytes");
        }

        [Fact]
        public void StereoFloatRoundTripIsSoftClipped()
        {
            // 960 samples is 20 ms at 48 kHz, and 50 frames make one second.
            const int rate = 48000, frame = 960;
            // Amplitude 1.2 is above float full scale, so the range checks below show the decoder
            // keeps its output inside -1 to 1.
            var left = Signals.Tone(rate, 440, 1.2, frame * 50);
            var right = Signals.Tone(rate, 660, 1.2, frame * 50);
            var encoder = new OpusEncoder(rate, 2, OpusEncoder.Application.AUDIO);
            var decoder = new OpusDecoder(rate, 2);
            var decoded = new List<float>();
            for (int start = 0; start < left.Length; start += frame)
            {
                // Stereo samples are interleaved left, right, left, right.
                var pcm = new float[2 * frame];
                for (int i = 0; i < frame; i++)
                {
                    pcm[2 * i] = left[start + i];
                    pcm[2 * i + 1] = right[start + i];
                }
                var packet = new byte[4000];
                int length = encoder.EncodeFrame(pcm, frame, ref packet);
                decoder.SetNewArrivedPacket(packet.Take(length).ToArray());
                float[] output = null;
                // The return value counts samples per channel, while the buffer holds both
                // channels, 2 * 960 values.
                Assert.Equal(frame, decoder.DecodePacket(ref output));
                Assert.Equal(2 * frame, output.Length);
                decoded.AddRange(output);
            }
            // Only the second half is used for the peak, skipping the codec's start-up.
            var steady = decoded.Skip(decoded.Count / 2).ToArray();
            Assert.InRange(steady.Max(Math.Abs), 0.8f, 1f);
            Assert.All(decoded, v => Assert.InRange(v, -1f, 1f));

            // Clipping covers the decoded frame only, so the rest of a larger buffer is untouched.
            var buffer = Enumerable.Repeat(2f, 4 * frame).ToArray();
            // The buffer holds 3840 values, twice one stereo frame; decoding 960 samples per
            // channel fills the first 1920, and the last 1920 must still read 2.
            Assert.Equal(frame, decoder.DecodePacket(ref buffer, frame));
            Assert.All(buffer.Skip(2 * frame), v => Assert.Equal(2f, v));
        }

        [Fact]
        public void PacketQueriesReadARealPacket()
        {
            var encoder = new OpusEncoder(Rate, 1, OpusEncoder.Application.VOIP);
            // 0.2 s is 3200 samples, ten packets; index 5 is taken from the middle of the signal.
            var packet = Encode(encoder, Signals.ToShort(Signals.Speech(Rate, 0.2, 12000)))[5];
            var decoder = new OpusDecoder(Rate, 1);
            decoder.SetNewArrivedPacket(packet);

            Assert.Equal(Frame, decoder.GetPacketSamplesPerFrame());
            Assert.Equal(1, decoder.GetPacketNumChannels());
            Assert.Equal(1, decoder.GetPacketNumFrames());
            Assert.Equal(Frame, decoder.GetPacketNumSamples());
            Assert.Equal(1103, decoder.GetPacketBandwidth()); // OPUS_BANDWIDTH_WIDEBAND
        }

        [Fact]
        public void ErrorPathsThrow()
        {
            var encoder = new OpusEncoder(Rate, 1, OpusEncoder.Application.VOIP);
            // A negative bitrate and a complexity of 11 must both be rejected with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => encoder.SetBitrate(-5));
            Assert.Throws<ArgumentException>(() => encoder.SetComplexity(11));

            var decoder = new OpusDecoder(Rate, 1);
            // Packet queries before any packet has arrived throw InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => decoder.GetPacketNumSamples());
            // One frame of silence is encoded just to obtain a valid packet.
            decoder.SetNewArrivedPacket(Encode(encoder, new short[Frame])[0]);
            var pcm = new short[Frame - 1];
            // A buffer one sample short of the requested 320 must be refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => decoder.DecodePacket(ref pcm, Frame));
        }
    }
}
