/*
 * Decodes Opus packets through libopus. The caller stores a packet with SetNewArrivedPacket, may
 * query its properties with the GetPacket methods, then decodes it into 16-bit or float PCM with
 * DecodePacket. The packet is copied into unmanaged memory, so every query and decode reads that
 * one copy until the next packet replaces it. The finalizer frees the native decoder, the packet
 * buffer and the soft-clip buffer.
 */
using System;
using System.Runtime.InteropServices;


namespace NOpus
{
    public class OpusDecoder
    {
        /// <summary>
        /// Byte length of the buffer at packet_ptr; it is zero whenever packet_ptr is zero.
        /// </summary>
        private Int32 dataLength;
        private Int32 Fs;
        private Int32 num_channels;
        private IntPtr st = IntPtr.Zero;
        private IntPtr packet_ptr = IntPtr.Zero;
        /// <summary>
        /// Holds num_channels 32-bit floats of 4 bytes each.
        /// </summary>
        private IntPtr state_memory_ptr = IntPtr.Zero; // used to store state for soft clipping routine

        public OpusDecoder(int Fs, int channels)
        {
            Int32 error = 0;

            this.Fs = Fs;
            this.num_channels = channels;
            // Allocated before the decoder is created, and the finalizer frees it unconditionally.
            this.state_memory_ptr = Marshal.AllocHGlobal(this.num_channels * 4);

            this.st = OpusDecoderMarshal.opus_decoder_create(Fs, this.num_channels, ref error);
            // opus_decoder_create fills error, and a negative code becomes an exception here.
            OpusCommonMarshal.ThrowOnErrorCode(error);
        }

        ~OpusDecoder()
        {
            OpusDecoderMarshal.opus_decoder_destroy(st);
            if (packet_ptr != IntPtr.Zero)
                Marshal.FreeHGlobal(packet_ptr);
            // free state memory
            Marshal.FreeHGlobal(this.state_memory_ptr);
        }



        /// <summary>
        /// Frees the previous copy first, so only one unmanaged packet buffer exists at a time.
        /// Null or empty data leaves no packet: the GetPacket methods then throw, and DecodePacket
        /// passes a null pointer with length zero.
        /// </summary>
        public void SetNewArrivedPacket(byte[] data)
        {
            if (this.packet_ptr != IntPtr.Zero)
                Marshal.FreeHGlobal(packet_ptr);
            if (data != null && data.Length > 0)
            {
                this.packet_ptr = Marshal.AllocHGlobal(data.Length);
                this.dataLength = data.Length;
                Marshal.Copy(data, 0, packet_ptr, data.Length);
            }
            else
            {
                this.packet_ptr = IntPtr.Zero;
                this.dataLength = 0;
            }
        }

        public Int32 GetPacketBandwidth()
        {
            if (this.packet_ptr == IntPtr.Zero)
                throw new InvalidOperationException("no packet");
            // GC.KeepAlive keeps this object reachable until the native call returns, so the
            // finalizer cannot free packet_ptr while libopus reads it. A negative result is an
            // error code; anything else is returned as the value.
            Int32 ret = OpusDecoderMarshal.opus_packet_get_bandwidth(this.packet_ptr);
            GC.KeepAlive(this);
            OpusCommonMarshal.ThrowOnErrorCode(ret);
            return ret;
        }
        public Int32 GetPacketSamplesPerFrame()
        {
            if (this.packet_ptr == IntPtr.Zero)
                throw new InvalidOperationException("no packet");
            // Fs lets the frame duration come back as a sample count at the decoder's rate.
            Int32 ret = OpusDecoderMarshal.opus_packet_get_samples_per_frame(this.packet_ptr, this.Fs);
            GC.KeepAlive(this);
            OpusCommonMarshal.ThrowOnErrorCode(ret);
            return ret;
        }
        public Int32 GetPacketNumChannels()
        {
            if (this.packet_ptr == IntPtr.Zero)
                throw new InvalidOperationException("no packet");
            Int32 ret = OpusDecoderMarshal.opus_packet_get_nb_channels(this.packet_ptr);
            GC.KeepAlive(this);
            OpusCommonMarshal.ThrowOnErrorCode(ret);
            return ret;
        }
        public Int32 GetPacketNumFrames()
        {
            if (this.packet_ptr == IntPtr.Zero)
                throw new InvalidOperationException("no packet");
            Int32 ret = OpusDecoderMarshal.opus_packet_get_nb_frames(this.packet_ptr, this.dataLength);
            GC.KeepAlive(this);
            OpusCommonMarshal.ThrowOnErrorCode(ret);
            return ret;
        }
        public Int32 GetPacketNumSamples()
        {
            if (this.packet_ptr == IntPtr.Zero)
                throw new InvalidOperationException("no packet");
            // Returns samples per channel for the whole packet; DecodePacket uses it to size a
            // missing output array.
            Int32 ret = OpusDecoderMarshal.opus_packet_get_nb_samples(this.packet_ptr, this.dataLength, this.Fs);
            GC.KeepAlive(this);
            OpusCommonMarshal.ThrowOnErrorCode(ret);
            return ret;
        }

        /// <summary>
        /// frame_size counts samples per channel and offset counts array elements. The method
        /// returns decoded samples per channel.
        /// </summary>
        public Int32 DecodePacket(ref float[] pcm, int frame_size = 0, int decode_fec = 0, bool soft_clip = true, int offset = 0)
        {
            // error checking on pcm
            if (pcm != null && pcm.Length == 0)
                throw new ArgumentException("pcm is not null and is also zero-length");
            // Example: stereo with frame_size 480 and offset 960 needs pcm.Length of at least
            // 480*2+960 = 1920.
            if (pcm != null && (frame_size * this.num_channels + offset) > pcm.Length)
                throw new ArgumentOutOfRangeException("pcm will overrun");
            // if pcm is null, allocate a correctly-sized output array
            if (pcm == null)
            {
                // With a null pcm and frame_size 0 the packet's own sample count is used, so a
                // packet must be stored or GetPacketNumSamples throws.
                if (frame_size == 0)
                    frame_size = this.GetPacketNumSamples();
                pcm = new float[frame_size * this.num_channels];
            }
            Int32 ret = -1;
            unsafe
            {
                fixed (float* pcm_ptr = pcm)
                {
                    // Each float is 4 bytes, so an offset of 960 moves the pointer 3840 bytes into
                    // the pinned array.
                    IntPtr output_ptr = new IntPtr(((IntPtr)pcm_ptr).ToInt64() + 4 * offset); // handle offset into output buffer
                    ret = OpusDecoderMarshal.opus_decode_float(this.st, this.packet_ptr, this.dataLength, output_ptr, frame_size, decode_fec);
                    if (ret < 0)
                        OpusCommonMarshal.ThrowOnErrorCode(ret);
                    if (soft_clip)
                    {
                        // clear memory in the state block
                        for (int i = 0; i < this.num_channels; i++)
                            Marshal.WriteInt32(this.state_memory_ptr, i * 4, 0);
                        // The clip state is zeroed just before this, so nothing carries over
                        // between packets. The output is clipped in place to the range -1 to 1.
                        OpusDecoderMarshal.opus_pcm_soft_clip(
                            output_ptr,
                            frame_size,
                            this.num_channels,
                            this.state_memory_ptr
                        );

                    }
                }
            }
            GC.KeepAlive(this);
            return ret;
        }

        public Int32 DecodePacket(ref short[] pcm, int frame_size = 0, int decode_fec = 0, int offset = 0)
        {
            // error checking on pcm
            if (pcm != null && pcm.Length == 0)
                throw new ArgumentException("pcm is not null and is also zero-length");
            if (pcm != null && (frame_size * this.num_channels + offset) > pcm.Length)
                throw new ArgumentOutOfRangeException("pcm will overrun");
            // if pcm is null, allocate a correctly-sized output array
            if (pcm == null)
            {
                if (frame_size == 0)
                    frame_size = this.GetPacketNumSamples();
                pcm = new short[frame_size * this.num_channels];
            }
            Int32 ret = -1;
            unsafe
            {
                fixed (short* pcm_ptr = pcm)
                {
                    // Each short is 2 bytes, so the byte offset is twice the element offset.
                    IntPtr output_ptr = new IntPtr(((IntPtr)pcm_ptr).ToInt64() + 2 * offset);
                    ret = OpusDecoderMarshal.opus_decode(this.st, this.packet_ptr, this.dataLength, output_ptr, frame_size, decode_fec);
                    // Unlike the float overload, every result goes through ThrowOnErrorCode, which
                    // passes non-negative values through.
                    OpusCommonMarshal.ThrowOnErrorCode(ret);
                }
            }
            GC.KeepAlive(this);
            return ret;
        }

    }

}
