// Runs raw 16 kHz mono signed 16-bit little-endian audio through SpeexPreprocessor (VAD) and an
// Opus VOIP encoder and decoder, 20 ms at a time, and writes the decoded audio.
using System;
using System.IO;
using NOpus;

// Frame is 320 samples, 20 ms at 16000 Hz, so each frame takes 640 bytes of the
// two-byte-per-sample input.
const int Rate = 16000, Frame = 320;
// input stays null when there are not exactly two arguments or when the read fails with an I/O or
// access error, and both cases end at the usage message with exit code 1.
byte[] input = null;
try
{
    if (args.Length == 2)
        input = File.ReadAllBytes(args[0]);
}
catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
{
}
if (input == null)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- IN.raw OUT.raw  (16 kHz mono s16le)");
    return 1;
}

var preprocessor = new SpeexPreprocessor(Frame, Rate);
preprocessor.SetVAD(true);
var encoder = new OpusEncoder(Rate, 1, OpusEncoder.Application.VOIP);
var decoder = new OpusDecoder(Rate, 1);
int frames = 0, speechFrames = 0;
long packetBytes = 0;
using var output = File.Create(args[1]);
// Only whole frames are processed, so a trailing piece shorter than 640 bytes is dropped; 1000
// input bytes give one frame.
for (; (frames + 1) * Frame * 2 <= input.Length; frames++)
{
    var pcm = new short[Frame];
    Buffer.BlockCopy(input, frames * Frame * 2, pcm, 0, Frame * 2);
    if (preprocessor.Run(pcm))
        speechFrames++;
    var packet = new byte[1500];
    int length = encoder.EncodeFrame(pcm, Frame, ref packet);
    packetBytes += length;
    // The range expression builds a new array of exactly length bytes, so the decoder sees only
    // the encoded packet and not the rest of the 1500-byte buffer.
    decoder.SetNewArrivedPacket(packet[..length]);
    // decoded starts null and is passed by ref; the next lines read its Length, so DecodePacket is
    // relied on to assign it.
    short[] decoded = null;
    decoder.DecodePacket(ref decoded);
    var bytes = new byte[decoded.Length * 2];
    Buffer.BlockCopy(decoded, 0, bytes, 0, bytes.Length);
    output.Write(bytes);
}
double seconds = frames * Frame / (double)Rate;
Console.WriteLine($"frames: {frames}, speech frames: {speechFrames}, bit rate: {(seconds > 0 ? packetBytes * 8 / seconds / 1000 : 0):F1} kb/s");
return 0;
