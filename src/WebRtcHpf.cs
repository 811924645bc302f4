/*
 * Runs a native WebRTC high-pass filter over 16-bit samples. The constructor allocates unmanaged
 * memory sized to FilterState and has the native side initialize it for the given sample rate.
 * ProcessCaptureAudio passes that block along with a pinned slice of at most 160 samples, and the
 * finalizer frees the block.
 */
using System;
using System.Runtime.InteropServices;

namespace NOpus
{

   public class WebRtcHpf
   {
      IntPtr handle = IntPtr.Zero;

      public WebRtcHpf(int sample_rate)
      {
         // The allocation size comes from the managed FilterState layout, so that struct has to
         // match the native filter state.
         handle = System.Runtime.InteropServices.Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WebRtcHpfMarshal.FilterState)));
         if (handle == IntPtr.Zero)
         {
            throw new System.InvalidOperationException("Did not AllocHGlobal handle");
         }

         int ret = WebRtcHpfMarshal.WebRtcHpf_InitializeFilter(handle, sample_rate);
         if (ret != 0)
         {
            throw new System.InvalidOperationException("Unable to InitializeFilter");
         }
      }

      public void ProcessCaptureAudio(short[] LbandSamples, int num_samples = -1, int offset = 0)
      {
         if (num_samples == -1)
         {
            num_samples = LbandSamples.Length; // process whole array
         }
         const int max_num_samples = 160; // maximum number of samples
         if (num_samples > max_num_samples)
         {
            throw new ArgumentOutOfRangeException("LbandSamples length cannot exceed 160");
         }

         if ((offset + num_samples) > LbandSamples.Length)
         {
            throw new ArgumentOutOfRangeException("buffer overflow");
         }
         int ret = -1;
         unsafe
         {
            fixed (short* samples = LbandSamples)
            {
               IntPtr ptr = (IntPtr)(samples);
               // Multiplying by 2 turns the sample index into a byte offset; offset 10 moves the
               // pointer 20 bytes.
               IntPtr ptr_ofs = new IntPtr(ptr.ToInt64() + offset*2);

               // The caller's array is the only buffer passed, so any filter output can only land
               // in that same array.
               ret = WebRtcHpfMarshal.WebRtcHpf_Filter(handle, ptr_ofs, num_samples);
            }
         }
         // Keeps the finalizer from freeing the state block while the native filter still reads
         // it.
         GC.KeepAlive(this);
         if (ret != 0)
         {
            throw new System.InvalidOperationException("Unable to ProcessCaptureAudio");
         }
      }
      ~WebRtcHpf()
      {
         System.Runtime.InteropServices.Marshal.FreeHGlobal(handle);
      }
   }

   internal class WebRtcHpfMarshal
   {
      /// <summary>
      /// Sequential layout lets Marshal.SizeOf compute the block size from four and two Int16
      /// values followed by a pointer.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      internal unsafe struct FilterState
      {
         fixed Int16 y[4];
         fixed Int16 x[2];
         IntPtr ba;
      };

      [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
      public static extern int WebRtcHpf_InitializeFilter(IntPtr hpf, int sample_rate_hz);
      [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
      public static extern int WebRtcHpf_Filter(IntPtr hpf, IntPtr data, int length);

      private static readonly Int16[] kFilterCoefficients8kHz = new Int16[] {
        3798, -7596, 3798, 7807, -3733
      };
      private static readonly Int16[] kFilterCoefficients = new Int16[] {
        4012, -8024, 4012, 8002, -3913
      };
      
   }
}
