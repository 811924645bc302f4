/*
 * Wraps a native WebRTC automatic gain control instance, held as an opaque handle whose width
 * follows the process: handlePtr on 32-bit, handlePtr64 on 64-bit. The constructor checks the
 * analog level limits. CreateAndInit then frees any existing handle, creates and initializes a new
 * instance with those limits, the mode and the sample rate, and pushes target level, compression
 * gain and limiter through Configure. For each frame, callers may feed far-end audio with
 * ProcessRenderAudio, then call AnalyzeCaptureAudio, then ProcessCaptureAudio, which writes
 * gain-normalized low and high bands into output arrays. capture_level_ carries the mic level
 * between these calls and, in analog mode, back into AnalogCaptureLevel.
 */
using System;
using System.Runtime.InteropServices;

namespace NOpus
{
	/// <summary>
	/// Wrapper for webrtc implementation of Automatic Gain Control (AGC) that takes 16 kHz speech and normalizes the speech magnitude 
	/// to a larger level.
	/// Webrtc documentation does not recommend AGC with echo cancellation to use limiterEnable==false
	/// </summary>
   public class WebRtcAgc
   {
      /// <summary>
      /// Native instance pointer on 32-bit processes, written by WebRtcAgc_Create through a pinned
      /// pointer, so its width must match IntPtr.Size; zero means no instance exists.
      /// </summary>
      private int handlePtr;
      /// <summary>
      /// The 64-bit counterpart of handlePtr; only the field matching IntPtr.Size is ever used.
      /// </summary>
      private long handlePtr64;
      private int sampleRate;
      private int minimum_capture_level_;
      /// <summary>
      /// Level passed as inMicLevel to WebRtcAgc_Process. AnalyzeCaptureAudio sets it from
      /// analog_capture_level_ in analog mode or from VirtualMic's output in digital mode; Process
      /// then replaces it with its output level.
      /// </summary>
      public int capture_level_;
      private int analog_capture_level_;
      /// <summary>
      /// Raised by the AnalogCaptureLevel setter and cleared at the end of every
      /// ProcessCaptureAudio, so analog mode needs the level set again before each processed frame.
      /// </summary>
      private bool was_analog_level_set_;
      /// <summary>
      /// Cleared at the start of ProcessCaptureAudio and raised only when the native call reports a
      /// saturation warning of 1.
      /// </summary>
      private bool stream_is_saturated_;
      /// <summary>
      /// Out-parameter target that is pinned and written by VirtualMic and Process, then copied
      /// into capture_level_.
      /// </summary>
      private int capture_level_out;
      private byte saturation_warning;

      /// <summary>
      /// This initializer is always overwritten by the constructor's agcMode argument.
      /// </summary>
      Mode mode_ = Mode.kAdaptiveAnalog;
      /// <summary>
      /// Replaced by SetAnalogLevelLimits during construction.
      /// </summary>
      int maximum_capture_level_ = 255;
      bool limiter_enabled_ = true;
      /// <summary>
      /// These three settings are cached here and sent together by Configure; the setters restrict
      /// target level to 0-31 and compression gain to 0-90.
      /// </summary>
      int target_level_dbfs_ = 3;
      int compression_gain_db_ = 9;

      /// <summary>
      /// Instantiate a new automatically controlled gain object for speech.
      /// </summary>
      /// <param name="sampleRate">sample rate of input audio samples</param>
      /// <param name="minLevel">minimum analog level. Range: [0-65535].</param>
      /// <param name="maxLevel">maximum analog level. Range: [0-65535]. Must be equal or larger than minLevel.</param>
      /// <param name="agcMode">analog mode gives better control when using an uncalibrated input microphone.</param>
      public WebRtcAgc(int sampleRate, int minLevel = 0, int maxLevel = 255, Mode agcMode = Mode.kAdaptiveDigital)
      {
         // The sample rate and level limits must be stored before CreateAndInit, because
         // WebRtcAgc_Init reads them from these fields.
         this.sampleRate = sampleRate;
         SetAnalogLevelLimits(minLevel, maxLevel);
         mode_ = agcMode;  // Use digital AGC by default.
         CreateAndInit();
      }

      public Mode ModeSetting
      {
         get { return mode_; }
         set
         {
            mode_ = value;
            // The mode is only passed to the native side at Init, so changing it rebuilds the
            // instance; a zero handle skips the rebuild.
            if ((IntPtr.Size == 4 && handlePtr != 0) ||
               (IntPtr.Size == 8 && handlePtr64 != 0))
            {
               CreateAndInit();
            }
         }
      }

      public int AnalogLevelMinimum
      {
         get { return minimum_capture_level_; }
      }

      public int AnalogLevelMaximum
      {
         get { return maximum_capture_level_; }
      }

      public bool LimiterEnabled
      {
         get { return limiter_enabled_; }
         set
         {
            limiter_enabled_ = value;
            // Each change is applied at once, and Configure throws if the native call rejects it.
            Configure();
         }
      }

      public int TargetLevelDbfs
      {
         get { return target_level_dbfs_; }
         set
         {
            // Example: 3 is accepted, while 32 or -1 throws and leaves the previous value in
            // place.
            if (value > 31 || value < 0)
            {
               throw new ArgumentOutOfRangeException();
            }
            target_level_dbfs_ = value;
            Configure();
         }
      }

      /// <summary>
      /// Write-only. The value is narrowed to short in Configure, which is lossless within 0-90.
      /// </summary>
      public int CompressionGainDb
      {
         set
         {
            if (value < 0 || value > 90)
            {
               throw new ArgumentOutOfRangeException();
            }
            compression_gain_db_ = value;
            Configure();
         }
      }

      // Sets the |volume| slider position in the range [0, 255], derived from 
      //     NAudio.CoreAudioApi.AudioEndpointVolume.MasterVolumeLevelScalar = ((float)Math.Floor(value + 0.5f)) / 255f;
      // or vice versa
      public int AnalogCaptureLevel
      {
         get { return analog_capture_level_; }
         set
         {
            was_analog_level_set_ = true;
            // The valid range is the limits given to the constructor, [0, 255] by default.
            if (value < minimum_capture_level_ ||
               value > maximum_capture_level_)
            {
               throw new ArgumentOutOfRangeException();
            }
            analog_capture_level_ = value;
         }
      }

      public bool StreamIsSaturated
      {
         get { return stream_is_saturated_; }
      }
      
      /// <summary>
      /// Sends all three cached settings in one call, so changing any single property also
      /// reapplies the other two.
      /// </summary>
      private void Configure()
      {
         var config = new WebRtcAgcMarshal.WebRtcAgcConfig
         {
            targetLevelDbfs = (short)target_level_dbfs_,
            compressionGaindB = (short)compression_gain_db_,
            limiterEnable = (byte)(limiter_enabled_ ? 1 : 0)
         };

         int ret_val = 0;
         if (IntPtr.Size == 4)
         {
            ret_val = WebRtcAgcMarshal.WebRtcAgc_set_config((IntPtr)handlePtr, config);
         }
         else if (IntPtr.Size == 8)
         {
            ret_val = WebRtcAgcMarshal.WebRtcAgc_set_config((IntPtr)handlePtr64, config);
         }
         // Keeps this object alive, and so keeps the finalizer from freeing the handle while the
         // native call still uses it.
         GC.KeepAlive(this);
         if (ret_val != 0)
         {
            throw new InvalidOperationException("Error occurred in WebRtcAgc_set_config(): " + ret_val);
         }
      }

      private void SetAnalogLevelLimits(int minimum, int maximum)
      {
         // Example: minimum 10 with maximum 5 throws; minimum 0 with maximum 65535 passes.
         if (minimum < 0 ||
            maximum > 65535 ||
            maximum < minimum)
         {
            throw new ArgumentOutOfRangeException();
         }
         minimum_capture_level_ = minimum;
         maximum_capture_level_ = maximum;
      }

      /// <summary>
      /// Also runs on every mode change, not only at construction. Configure is called only after
      /// Init, so the cached settings reach the new instance.
      /// </summary>
      private void CreateAndInit()
      {
         int ret_val = 0;
         if ((IntPtr.Size == 4 && handlePtr != 0) || (IntPtr.Size == 8 && handlePtr64 != 0))
         {
            if (IntPtr.Size == 4)
            {
               ret_val = WebRtcAgcMarshal.WebRtcAgc_Free((IntPtr)handlePtr);
            }
            else if (IntPtr.Size == 8)
            {
               ret_val = WebRtcAgcMarshal.WebRtcAgc_Free((IntPtr)handlePtr64);
            }

            // Only a negative result counts as a failure here, and the handle fields are cleared
            // only once the free succeeds.
            if (ret_val < 0)
            {
               throw new InvalidOperationException("Error occurred in WebRtcAgc_Free(), result=" + ret_val);
            }
            handlePtr = 0;
            handlePtr64 = 0;
         }

         unsafe
         {
            if (IntPtr.Size == 4)
            {
               // Pinning the field lets WebRtcAgc_Create write the new instance pointer straight
               // into it.
               fixed (int* ptr = &handlePtr)
               {
                  ret_val = WebRtcAgcMarshal.WebRtcAgc_Create(new IntPtr(ptr));
                  if (ret_val != 0)
                  {
                     throw new InvalidOperationException("WebRtcAgc_Create error! result=" + ret_val);
                  }

                  ret_val = WebRtcAgcMarshal.WebRtcAgc_Init((IntPtr)handlePtr, minimum_capture_level_,
                     maximum_capture_level_, (short)mode_, sampleRate);
                  if (ret_val != 0)
                  {
                     throw new InvalidOperationException("WebRtcAgc: WebRtcAgc_Init error! result=" + ret_val);
                  }
               }
            }
            else if (IntPtr.Size == 8)
            {
               fixed (long* ptr = &handlePtr64)
               {
                  ret_val = WebRtcAgcMarshal.WebRtcAgc_Create(new IntPtr(ptr));
                  if (ret_val != 0)
                  {
                     throw new InvalidOperationException("WebRtcAgc_Create error! result=" + ret_val);
                  }

                  ret_val = WebRtcAgcMarshal.WebRtcAgc_Init((IntPtr)handlePtr64, minimum_capture_level_,
                     maximum_capture_level_, (short)mode_, sampleRate);
                  if (ret_val != 0)
                  {
                     throw new InvalidOperationException("WebRtcAgc: WebRtcAgc_Init error! result=" + ret_val);
                  }
               }
            }
         }
         Configure();
         // Seeds the level for the first ProcessCaptureAudio from the stored analog level.
         capture_level_ = analog_capture_level_;
      }

   /// <summary>
   /// The result of Free is not checked, because an exception on the finalizer thread would end
   /// the process. It also runs when no handle was ever created, with a zero handle.
   /// </summary>
   ~WebRtcAgc()
      {
         if (IntPtr.Size == 4)
         {
            WebRtcAgcMarshal.WebRtcAgc_Free((IntPtr)handlePtr);
         }
         else if (IntPtr.Size == 8)
         {
            WebRtcAgcMarshal.WebRtcAgc_Free((IntPtr)handlePtr64);
         }
      }

      /// <summary>
      /// Feed speech from playback/far-end device into WebRtcAgc.
      /// </summary>

      public void ProcessRenderAudio(short[] LBandSamples, int num_samples = -1, int offset = 0)
      {
         // -1 means the whole array length, so a default count combined with a nonzero offset
         // fails the overflow check below. Example: 160 samples with offset 80 gives 240 > 160,
         // which throws.
         if (num_samples == -1)
         {
            num_samples = LBandSamples.Length; // process whole array
         }
         // Per the native frame sizes, 160 samples is 10 ms at 16 kHz; the cast to short below
         // cannot overflow within this limit.
         const int max_num_samples = 160; // maximum number of samples
         if (num_samples > max_num_samples)
         {
            throw new ArgumentOutOfRangeException("num_samples cannot exceed 160");
         }

         if ((offset + num_samples) > LBandSamples.Length)
         {
            throw new ArgumentOutOfRangeException("buffer overflow");
         }

         int ret_val = -1;
         unsafe
         {
            fixed (short* far_L = LBandSamples)
            {
               IntPtr far_L_ptr = (IntPtr)(far_L);
               // Multiplying by 2 turns the sample index into a byte offset, since each short is
               // two bytes; offset 80 moves the pointer 160 bytes.
               IntPtr far_L_ptr_ofs = new IntPtr(far_L_ptr.ToInt64() + offset*2);

               if (IntPtr.Size == 4)
               {
                  ret_val = WebRtcAgcMarshal.WebRtcAgc_AddFarend((IntPtr)handlePtr, far_L_ptr_ofs, (short)num_samples);
               }
               else if (IntPtr.Size == 8)
               {
                  ret_val = WebRtcAgcMarshal.WebRtcAgc_AddFarend((IntPtr)handlePtr64, far_L_ptr_ofs, (short)num_samples);
               }
            }
            GC.KeepAlive(this);
         }
         if (ret_val != 0)
         {
            throw new InvalidOperationException("Error from WebRtcAgc_AddFarend: " + ret_val);
         }
      }

      /// <summary>
      /// Feed speech from capturing/near-end device (e.g. your microphone) into WebRtcAgc for gain-normalization.
      /// Must be called prior to ProcessCaptureAudio()
      /// </summary>
      public void AnalyzeCaptureAudio(short[] audioFrameLBand, short[] audioFrameHBand, int num_samples = -1, int offset = 0)
      {
         if (num_samples == -1)
         {
            num_samples = audioFrameLBand.Length; // process whole array
         }
         const int max_num_samples = 160; // maximum number of samples
         if (num_samples > max_num_samples)
         {
            throw new ArgumentOutOfRangeException("num_samples cannot exceed 160");
         }

         if ((offset + num_samples) > audioFrameLBand.Length)
         {
            throw new ArgumentOutOfRangeException("buffer overflow");
         }

         // Only the array lengths are compared. The high band uses the same offset and count as
         // the low band.
         if (audioFrameLBand.Length != audioFrameHBand.Length)
         {
            throw new ArgumentException("input bands are not both the same length!");
         }

         int ret_val = 0;
         unsafe
         {
            // Taking &array[0] throws on an empty array, even when num_samples is 0.
            fixed (short* frameLBand = &audioFrameLBand[0])
            {
               IntPtr near_L = (IntPtr)(frameLBand);
               IntPtr near_L_ofs = new IntPtr(near_L.ToInt64() + offset*2);
               fixed (short* frameHBand = &audioFrameHBand[0])
               {
                  IntPtr near_H = (IntPtr)(frameHBand);
                  IntPtr near_H_ofs = new IntPtr(near_H.ToInt64() + offset*2);

                  if (IntPtr.Size == 4)
                  {
                     // The native call expects an array of per-band pointers, so both band
                     // addresses are packed into a pinned array of pointer-sized integers.
                     var dual_band = new int[] { (int)near_L_ofs, (int)near_H_ofs };
                     fixed (int* dual_band_ptr = &dual_band[0])
                     {
                        // Analog mode passes the audio to AddMic and uses the stored analog level.
                        // Digital mode runs VirtualMic, whose returned level becomes
                        // capture_level_. Fixed digital mode calls neither, and ret_val stays 0.
                        if (mode_ == Mode.kAdaptiveAnalog)
                        {
                           capture_level_ = analog_capture_level_;

                           ret_val = WebRtcAgcMarshal.WebRtcAgc_AddMic((IntPtr)handlePtr, (IntPtr)dual_band_ptr, 2, (short)num_samples);

                           if (ret_val != 0)
                           {
                              throw new InvalidOperationException("Error from WebRtcAgc_AddMic: " + ret_val);
                           }
                        }
                        else if (mode_ == Mode.kAdaptiveDigital)
                        {
                           capture_level_out = 0;
                           fixed (int* outLevel = &capture_level_out)
                           {
                              ret_val = WebRtcAgcMarshal.WebRtcAgc_VirtualMic((IntPtr)handlePtr, (IntPtr)dual_band_ptr, 2,
                                 (short)num_samples, analog_capture_level_, (IntPtr)outLevel);
                           }
                           // capture_level_ is assigned before the error check, so it changes even
                           // when VirtualMic fails.
                           capture_level_ = capture_level_out;
                           
                           if (ret_val != 0)
                           {
                              throw new InvalidOperationException("Error from WebRtcAgc_VirtualMic: " + ret_val);
                           }
                        }
                     }
                  }
                  else if (IntPtr.Size == 8)
                  {
                     var dual_band = new long[] { near_L_ofs.ToInt64(), near_H_ofs.ToInt64() };
                     fixed (long* dual_band_ptr = &dual_band[0])
                     {
                        if (mode_ == Mode.kAdaptiveAnalog)
                        {
                           capture_level_ = analog_capture_level_;
                              
                           ret_val = WebRtcAgcMarshal.WebRtcAgc_AddMic((IntPtr)handlePtr64, (IntPtr)dual_band_ptr, 2, (short)num_samples);

									if (ret_val != 0)
                           {
                              throw new InvalidOperationException("Error from WebRtcAgc_AddMic: " + ret_val);
                           }
                        }
                        else if (mode_ == Mode.kAdaptiveDigital)
                        {
                           capture_level_out = 0;
                           fixed (int* outLevel = &capture_level_out)
                           {
                              ret_val = WebRtcAgcMarshal.WebRtcAgc_VirtualMic((IntPtr)handlePtr64, (IntPtr)dual_band_ptr, 2,
                                 (short)num_samples, analog_capture_level_, (IntPtr)outLevel);
                           }
                           capture_level_ = capture_level_out;
                           
                           if (ret_val != 0)
                           {
                              throw new InvalidOperationException("Error from WebRtcAgc_VirtualMic: " + ret_val);
                           }
                        }
                     }
                  }
               }
            }
         }
         GC.KeepAlive(this);

      }
      
      /// <summary>
      /// Pass recorded audio from microphone and get normalized audio output. Make sure to first pass audio samples from
      /// AnalyzeCaptureAudio() prior to calling this!
      /// </summary>
      public void ProcessCaptureAudio(short[] audioFrameLBand, short[] audioFrameHBand,
                                      short[] outFrameLBand, short[] outFrameHBand,
                                      int num_samples = -1, int offset = 0, bool hasEcho = false)
      {
         // Because was_analog_level_set_ is cleared after each call, analog mode requires a fresh
         // AnalogCaptureLevel before every frame.
         if (mode_ == Mode.kAdaptiveAnalog &&
            !was_analog_level_set_)
         {
            throw new InvalidOperationException("Analog level not set");
         }

         if (num_samples == -1)
         {
            num_samples = audioFrameLBand.Length; // process whole array
         }
         const int max_num_samples = 160; // maximum number of samples
         if (num_samples > max_num_samples)
         {
            throw new ArgumentOutOfRangeException("num_samples length cannot exceed 160");
         }
         if((audioFrameLBand.Length != audioFrameHBand.Length))
         {
            throw new ArgumentException("input bands are not both the same length!");
         }
         if ((outFrameLBand.Length != outFrameHBand.Length))
         {
            throw new ArgumentException("output bands are not both the same length!");
         }
         // All four arrays must share one length, and offset and num_samples apply to inputs and
         // outputs alike.
         if ((audioFrameLBand.Length != outFrameLBand.Length))
         {
            throw new ArgumentException("input and output bands are not matching lengths!");
         }
         if ((offset + num_samples) > audioFrameLBand.Length)
         {
            throw new ArgumentOutOfRangeException("buffer overflow");
         }

         // These values are reset so that a stale flag or level from the previous frame cannot
         // survive this call.
         stream_is_saturated_ = false;
         int ret_val = 0;
         capture_level_out = 0;
         saturation_warning = 0;
         unsafe
         {
            fixed (short* frameLBand = &audioFrameLBand[0])
            {
               IntPtr near_L = (IntPtr)(frameLBand);
               IntPtr near_L_ofs = new IntPtr(near_L.ToInt64() + offset*2);
               fixed (short* frameHBand = &audioFrameHBand[0])
               {
                  IntPtr near_H = (IntPtr)(frameHBand);
                  IntPtr near_H_ofs = new IntPtr(near_H.ToInt64() + offset*2);

                  if (IntPtr.Size == 4)
                  {
                     var near_dual_band = new int[] { (int)near_L_ofs, (int)near_H_ofs };
                     fixed (int* near_dual_band_ptr = &near_dual_band[0])
                     {
                        fixed (short* outLBand = &outFrameLBand[0])
                        {
                           IntPtr out_L = (IntPtr)(outLBand);
                           IntPtr out_L_ofs = new IntPtr(out_L.ToInt64() + offset*2);
                           fixed (short* outHBand = &outFrameHBand[0])
                           {
                              IntPtr out_H = (IntPtr)(outHBand);
                              IntPtr out_H_ofs = new IntPtr(out_H.ToInt64() + offset*2);
                              var dual_bands = new int[] { (int)out_L_ofs, (int)out_H_ofs };
                              fixed (int* dual_band_out_ptr = &dual_bands[0])
                              {
                                 fixed (int* outLevel = &capture_level_out)
                                 {
                                    fixed (byte* saturationWarningFlag = &saturation_warning)
                                    {
                                       // capture_level_ goes in as the input level, and the
                                       // adjusted level comes back through capture_level_out;
                                       // hasEcho is sent as 1 or 0.
                                       ret_val = WebRtcAgcMarshal.WebRtcAgc_Process((IntPtr)handlePtr,
                                          (IntPtr)near_dual_band_ptr, 2, (short)num_samples, (IntPtr)dual_band_out_ptr,
                                          capture_level_, (IntPtr)outLevel,
                                          hasEcho ? (short)1 : (short)0,
                                          (IntPtr)saturationWarningFlag);
                                    }
                                 }
                              }
                           }
                        }
                     }
                  }
                  else if (IntPtr.Size == 8)
                  {
                     var near_dual_band = new long[] { near_L_ofs.ToInt64(), near_H_ofs.ToInt64() };
                     fixed (long* near_dual_band_ptr = &near_dual_band[0])
                     {
                        fixed (short* outLBand = &outFrameLBand[0])
                        {
                           IntPtr out_L = (IntPtr)(outLBand);
                           IntPtr out_L_ofs = new IntPtr(out_L.ToInt64() + offset*2);
                           fixed (short* outHBand = &outFrameHBand[0])
                           {
                              IntPtr out_H = (IntPtr)(outHBand);
                              IntPtr out_H_ofs = new IntPtr(out_H.ToInt64() + offset*2);
                              var dual_bands = new long[] { out_L_ofs.ToInt64(), out_H_ofs.ToInt64() };
                              fixed (long* dual_band_out_ptr = &dual_bands[0])
                              {
                                 fixed (int* outLevel = &capture_level_out)
                                 {
                                    fixed (byte* saturationWarningFlag = &saturation_warning)
                                    {
                                       ret_val = WebRtcAgcMarshal.WebRtcAgc_Process((IntPtr)handlePtr64,
                                          (IntPtr)near_dual_band_ptr, 2, (short)num_samples, (IntPtr)dual_band_out_ptr,
                                          capture_level_, (IntPtr)outLevel,
                                          hasEcho ? (short)1 : (short)0,
                                          (IntPtr)saturationWarningFlag);
                                    }
                                 }
                              }
                           }
                        }
                     }
                  }
               }
            }
         }

         if (ret_val != 0)
         {
            throw new InvalidOperationException("Error from WebRtcAgc_Process: " + ret_val);
         }
         // The returned level is fed into the next frame, as the native interface requires
         // outMicLevel to come back as the next input level.
         capture_level_ = capture_level_out;
         if(saturation_warning == 1) 
         {
            stream_is_saturated_ = true;
         }
         
         if (mode_ == Mode.kAdaptiveAnalog)
         {
            // Only update the stored level while in analog mode.  In digital
            // mode we want to hold the analog gain at the user-specified value.
            analog_capture_level_ = capture_level_;
         }
         // Cleared on every successful call in every mode, which forces the caller to set the
         // analog level again.
         was_analog_level_set_ = false;

      }

      /// <summary>
      /// Mode that controls the operation mode of AGC_WEBRTC type.
      /// </summary>
      public enum Mode
      {
         /// <summary>
         /// Values mirror the native agcMode codes passed to WebRtcAgc_Init; code 0, unchanged, has
         /// no member here.
         /// </summary>
         kAdaptiveAnalog = WebRtcAgcMarshal._MODE_kAdaptiveAnalog,
         kAdaptiveDigital = WebRtcAgcMarshal._MODE_kAdaptiveDigital,
         kFixedDigital = WebRtcAgcMarshal._MODE_kFixedDigital
      };
   }
}
