/*
 * Declares raw P/Invoke entry points into the native libopus library for decoding packets and
 * reading packet headers. Callers keep the decoder pointer returned by opus_decoder_create, pass
 * it to each decode call, and release it with opus_decoder_destroy.
 */
using System;
using System.Runtime.InteropServices;
namespace NOpus
{
    static class OpusDecoderMarshal
    {
        // DECODER
        [DllImport("libopus", CallingConvention = CallingConvention.Cdecl)]
        public static extern System.IntPtr opus_decoder_create(int Fs, int channels, ref int error);
        
        /// <summary>
        /// Frees the state returned by opus_decoder_create, so the pointer must not be used after
        /// this call.
        /// </summary>
        [DllImport("libopus", CallingConvention = CallingConvention.Cdecl)]
        public static extern void opus_decoder_destroy(System.IntPtr st);
        
        /// <summary>
        /// Returns decoded samples per channel or a negative error code; pcm must hold frame_size
        /// times channels interleaved floats, and a null data pointer signals a lost packet.
        /// </summary>
        [DllImport("libopus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_decode_float(System.IntPtr st, System.IntPtr data, int len, System.IntPtr pcm, int frame_size, int decode_fec);
        
        /// <summary>
        /// Same contract as opus_decode_float but writes 16-bit samples, so 960 samples of stereo
        /// need 960 × 2 × 2 = 3840 bytes.
        /// </summary>
        [DllImport("libopus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_decode(System.IntPtr st, System.IntPtr data, int len, System.IntPtr pcm, int frame_size, int decode_fec);

        // UTILITY
        [DllImport("libopus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_packet_get_bandwidth(System.IntPtr data);
        [DllImport("libopus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_packet_get_samples_per_frame(System.IntPtr data, int Fs);
        [DllImport("libopus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_packet_get_nb_channels(System.IntPtr data);
        [DllImport("libopus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_packet_get_nb_frames(System.IntPtr packet, int len);
        /// <summary>
        /// Result is frames times samples per frame at Fs, e.g. three 20 ms frames at 48000 Hz give
        /// 3 × 960 = 2880.
        /// </summary>
        [DllImport("libopus", CallingConvention = CallingConvention.Cdecl)]
        public static extern int opus_packet_get_nb_samples(System.IntPtr packet, int len, int Fs);
        
        /// <summary>
        /// softclip_mem holds one float per channel that carries clipping state between calls, so
        /// keep it per stream and zero it at the start.
        /// </summary>
        [DllImport("libopus", CallingConvention = CallingConvention.Cdecl)]
        public static extern void opus_pcm_soft_clip(System.IntPtr pcm, int frame_size, int channels, System.IntPtr softclip_mem);
    } //class
} //ns
