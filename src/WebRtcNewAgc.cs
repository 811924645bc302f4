using System;

namespace NOpus
{
	/// <summary>
	/// Wrapper for webrtc implementation of Automatic Gain Control (AGC) that takes 16 kHz speech and normalizes the speech magnitude 
	/// to a larger level.
	/// Webrtc documentation does not recommend AGC with echo cancellation to use limiterEnable==false
	/// </summary>
   public class WebRtcNewAgc
   {
      private int handlePtr;
      private long handlePtr64;
      private int sampleRate;
      /// <summary>
      /// The older AGC does the actual gain stage. This class only feeds it a compression gain each
      /// frame.
      /// </summary>
      private WebRtcAgc oldAGC;
      private int newCompressionGainDb;
      private void CreateAndInit()
      {
         int ret_val = -1;
         if ((IntPtr.Size == 4 && handlePtr != 0) || (IntPtr.Size == 8 && handlePtr64 != 0))
         {
            if (IntPtr.Size == 4)
            {
               // The result of Destroy is ignored, and the handle fields are cleared either way.
               WebRtcNewAgcMarshal.AgcManager_Destroy((IntPtr)handlePtr);
            }
            else if (IntPtr.Size == 8)
            {
               WebRtcNewAgcMarshal.AgcManager_Destroy((IntPtr)handlePtr64);
            }
            handlePtr = 0;
            handlePtr64 = 0;
         }

         // Init creates handle
         unsafe
         {
            if (IntPtr.Size == 4)
            {
               fixed (int* ptr = &handlePtr)
               {
                  // Create's result is not checked. A failure would show up only as a non-zero
                  // result from Initialize.
                  WebRtcNewAgcMarshal.AgcManager_Create(new IntPtr(ptr));
                  ret_val = WebRtcNewAgcMarshal.AgcManager_Initialize((IntPtr)handlePtr);
                  if (ret_val != 0)
                  {
                     throw new InvalidOperationException("WebRtcAgc: WebRtcNewAgcMarshal error! result=" + ret_val);
                  }
               }
            }
            else if (IntPtr.Size == 8)
            {
               fixed (long* ptr = &handlePtr64)
               {
                  WebRtcNewAgcMarshal.AgcManager_Create(new IntPtr(ptr));
                  ret_val = WebRtcNewAgcMarshal.AgcManager_Initialize((IntPtr)handlePtr64);
                  if (ret_val != 0)
                  {
                     throw new InvalidOperationException("WebRtcAgc: WebRtcNewAgcMarshal error! result=" + ret_val);
                  }
               }
            }
         }
      }
      public WebRtcNewAgc(WebRtcAgc oldAGC, int sampleRate)
      {
         this.oldAGC = oldAGC;
         this.sampleRate = sampleRate;
         CreateAndInit();
         // The old AGC is switched to fixed digital mode, which rebuilds its native instance. This
         // class then owns its target, limiter and compression settings.
         oldAGC.ModeSetting = WebRtcAgc.Mode.kFixedDigital;
         oldAGC.TargetLevelDbfs = 2;
         oldAGC.CompressionGainDb = WebRtcNewAgcMarshal.kDefaultCompressionGain;
         oldAGC.LimiterEnabled = true;
      }
      ~WebRtcNewAgc()
      {
         if (IntPtr.Size == 4)
         {
            WebRtcNewAgcMarshal.AgcManager_Destroy((IntPtr)handlePtr);
         }
         else if (IntPtr.Size == 8)
         {
            WebRtcNewAgcMarshal.AgcManager_Destroy((IntPtr)handlePtr64);
         }
      }
      /// <summary>
      /// Feed speech from playback/far-end device into WebRtcAgc
      /// </summary>
      public void AnalyzePreProcessAudio(short[] audioSamples, int num_samples = -1, int offset = 0)
      {
         if (num_samples == -1)
         {
            num_samples = audioSamples.Length; // process whole array
         }

         // No 160-sample cap applies here. Only the buffer bounds are checked.
         if ((offset + num_samples) > audioSamples.Length)
         {
            throw new ArgumentOutOfRangeException("buffer overflow");
         }

         unsafe
         {
            fixed (short* samples = audioSamples)
            {
               IntPtr ptr = (IntPtr)(samples);
               IntPtr ptr_ofs = new IntPtr(ptr.ToInt64() + offset*2);
               if (IntPtr.Size == 4)
               {
                  // The audio is passed as one channel, with num_samples counted per channel.
                  WebRtcNewAgcMarshal.AgcManager_AnalyzePreProcess((IntPtr)handlePtr, ptr_ofs, 1, num_samples);
               }
               else if (IntPtr.Size == 8)
               {
                  WebRtcNewAgcMarshal.AgcManager_AnalyzePreProcess((IntPtr)handlePtr64, ptr_ofs, 1, num_samples);
               }
            }
         }
         GC.KeepAlive(this);
      }

      /// <summary>
      /// Pass recorded audio from microphone and get normalized audio output. Make sure to first pass audio samples from
      /// AnalyzePreProcessAudio() prior to calling this!
      /// The recommended dB compression is then applied to oldAGC.CompressionGainDb.
      /// </summary>
      public void ProcessAudio(short[] audioFrameLBand, int num_samples = -1, int offset = 0)
      {
         if (num_samples == -1)
         {
            num_samples = audioFrameLBand.Length; // process whole array
         }
         if ((offset + num_samples) > audioFrameLBand.Length)
         {
            throw new ArgumentOutOfRangeException("buffer overflow");
         }

         unsafe
         {
            // newCompressionGainDb is pinned so the native process call can write the recommended
            // gain into it.
            fixed (int* newCompressionGainPtr = &newCompressionGainDb)
            {
               fixed (short* samples = audioFrameLBand)
               {
                  var ptr = (IntPtr)samples;
                  var ptr_ofs = new IntPtr(ptr.ToInt64() + offset*2);
                  if (IntPtr.Size == 4)
                  {
                     WebRtcNewAgcMarshal.AgcManager_Process((IntPtr)handlePtr, ptr_ofs, num_samples, sampleRate, (IntPtr)newCompressionGainPtr);
                  }
                  else if (IntPtr.Size == 8)
                  {
                     WebRtcNewAgcMarshal.AgcManager_Process((IntPtr)handlePtr64, ptr_ofs, num_samples, sampleRate, (IntPtr)newCompressionGainPtr);
                  }
               }
            }

         }

         // Throws if the native value is outside 0 to 90. The oldAGC setter rejects it, and the
         // old value is kept.
         oldAGC.CompressionGainDb = newCompressionGainDb;
      }

      /// <summary>
      /// The volume level to use for AGC. Volume levels [0, 255] are valid values. If volume is 0 (mute) then AGC does not
      /// adapt.
      /// </summary>
      /// <param name="new_level"></param>
      public void SetLevel(int new_level)
      {
         if (IntPtr.Size == 4)
         {
            WebRtcNewAgcMarshal.AgcManager_SetLevel((IntPtr)handlePtr, new_level);
         }
         else if (IntPtr.Size == 8)
         {
            WebRtcNewAgcMarshal.AgcManager_SetLevel((IntPtr)handlePtr64, new_level);
         }
         GC.KeepAlive(this);
      }

      /// <summary>
      /// The maximum allowed microphone level.
      /// </summary>
      /// <param name="level"></param>
      public void SetMaxLevel(int level)
      {
         if (IntPtr.Size == 4)
         {
            WebRtcNewAgcMarshal.AgcManager_SetMaxLevel((IntPtr)handlePtr, level);
         }
         else if (IntPtr.Size == 8)
         {
            WebRtcNewAgcMarshal.AgcManager_SetMaxLevel((IntPtr)handlePtr64, level);
         }
         GC.KeepAlive(this);
      }

      /// <summary>
      /// Mute the recorded audio.
      /// </summary>
      /// <param name="muted"></param>
      public void SetCaptureMuted(bool muted)
      {
         if (IntPtr.Size == 4)
         {
            WebRtcNewAgcMarshal.AgcManager_SetCaptureMuted((IntPtr)handlePtr, muted);
         }
         else if (IntPtr.Size == 8)
         {
            WebRtcNewAgcMarshal.AgcManager_SetCaptureMuted((IntPtr)handlePtr64, muted);
         }
         GC.KeepAlive(this);
      }

      /// <summary>
      /// Get if recorded audio muted
      /// </summary>
      /// <returns>Returns true if capture is muted</returns>
      public bool CaptureMuted()
      {
         if (IntPtr.Size == 4)
         {
            return WebRtcNewAgcMarshal.AgcManager_capture_muted((IntPtr)handlePtr);
         }
         if (IntPtr.Size == 8)
         {
            return WebRtcNewAgcMarshal.AgcManager_capture_muted((IntPtr)handlePtr64);
         }
         // Only reached when the pointer size is neither 4 nor 8.
         return false; // Failure
      }

      /// <summary>
      /// Get probability recorded audio is voice (e.g. not silence or echo).
      /// </summary>
      /// <returns>Returns probability of voice [0-1] if successful, 0 if failure</returns>
      public float VoiceProbability()
      {
         if (IntPtr.Size == 4)
         {
            return WebRtcNewAgcMarshal.AgcManager_voice_probability((IntPtr)handlePtr);
         }
         if (IntPtr.Size == 8)
         {
            return WebRtcNewAgcMarshal.AgcManager_voice_probability((IntPtr)handlePtr64);
         }
         return 0;   // Failure
      }
   }
}
