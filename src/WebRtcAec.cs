/*
 * Wraps a native WebRTC echo canceller for float audio split into a low and a high band. The
 * constructor creates and initializes the native instance, then Configure sends the current
 * settings; every settings property setter calls Configure again, so a change takes effect
 * immediately. Played (far-end) audio goes in through ProcessRenderAudio, and captured (near-end)
 * audio goes through ProcessCaptureAudio, which writes the echo-reduced bands into caller arrays
 * and refreshes StreamHasEcho. The native handle is kept in handlePtr or handlePtr64 depending on
 * IntPtr.Size, and each native call reads the field that matches the process bitness.
 */
using System;

namespace NOpus
{
    /// <summary>
    /// Besides the release of an earlier handle in CreateAndInit, the native instance is freed by
    /// the finalizer, so its lifetime follows garbage collection.
    /// </summary>
    public class WebRtcAec
    {
        /// <summary>
        /// WebRTCAEC internal handle.
        /// </summary>
        int handlePtr;
        /// <summary>
        /// WebRTCAEC internal handle (64bit)
        /// </summary>
        long handlePtr64;

        /// <summary>
        /// Audio sampling rate.
        /// </summary>
        int sampleRate;

        /// <summary>
        /// Second sampling frequency passed to WebRtcAec_Init (defaults to 48kHz).
        /// </summary>
        int scSampFreq;

        /// <summary>
        /// Echo status reported for the last processed frame.
        /// </summary>
        int status;

        /// <summary>
        /// Members take the marshal constants 0, 1 and 2, and Configure casts the chosen member
        /// straight to the short nlpMode field, so these numbers are exactly what the native side
        /// receives.
        /// </summary>
        public enum SuppressionLevel : int
        {
            kLowSuppression = WebRtcAecMarshal._MODE_kAecNlpConservative,
            kModerateSuppression = WebRtcAecMarshal._MODE_kAecNlpModerate,
            kHighSuppression = WebRtcAecMarshal._MODE_kAecNlpAggressive,
        }

        private bool drift_compensation_enabled_;
        /// <summary>
        /// Specifies whether WebRtcAEC should compensate for clock skew. Defaults to false.
        /// </summary>
        public bool DriftCompensationEnabled
        {
            get { return drift_compensation_enabled_; }
            set
            {
                drift_compensation_enabled_ = value;
                // Sends the whole configuration again, not just this flag. If the native side
                // rejects it, the field already holds the new value when the exception propagates.
                Configure();
            }
        }

        private SuppressionLevel suppression_level_ = SuppressionLevel.kModerateSuppression;
        /// <summary>
        ///Specifies the degree of residual echo suppression to be used.
        ///The more we suppress the residual echo, the less our near end
        ///signal will be degraded.However, a high degree of residual echo
        ///suppression might affect the quality of the near end signal.
        ///Defaults to kModerateSuppression.
        /// </summary>
        public SuppressionLevel SuppressionLevelSetting
        {
            get { return suppression_level_; }
            set
            {
                suppression_level_ = value;
                Configure();
            }
        }

        private bool metrics_enabled_;
        /// <summary>
        /// Specifies whether WebRtcAEC should collect performance metrics. Defaults to false.
        /// </summary>
        public bool MetricsEnabled
        {
            get { return metrics_enabled_; }
            set
            {
                metrics_enabled_ = value;
                Configure();
            }
        }

        /// <summary>
        /// Cleared at the end of every successful ProcessCaptureAudio, so with drift compensation on
        /// StreamDriftSamples must be assigned again before each capture frame or that call throws.
        /// </summary>
        private bool was_stream_drift_set_ = false;
        private int stream_drift_samples_;
        /// <summary>
        /// With drift compensation on, this must be set before each call to ProcessCaptureAudio().
        /// </summary>
        public int StreamDriftSamples
        {
            get { return stream_drift_samples_; }
            set
            {
                // Any assignment, even of the same value or zero, counts as supplying the drift
                // for the next capture frame.
                was_stream_drift_set_ = true;
                stream_drift_samples_ = value;
            }
        }

        /// <summary>
        /// Written only by ProcessCaptureAudio, which resets it to false before processing and sets
        /// it when the native echo status is 1.
        /// </summary>
        bool stream_has_echo_;
        /// <summary>
        ///  Returns true if the last processed frame was estimated to contain echo,
        ///  and false otherwise.
        /// </summary>
        public bool StreamHasEcho
        {
            get { return stream_has_echo_;  }
        }

        bool delay_logging_enabled_ = false;
        /// <summary>
        /// Enables delay logging, which is required by GetDelayMetrics(). Defaults to false.
        /// </summary>
        public bool DelayLoggingEnabled
        {
            get { return delay_logging_enabled_; }
            set
            {
                delay_logging_enabled_ = value;
                Configure();
            }
        }

        private bool delay_correction_enabled_ = false;
        /// <summary>
        /// Enables delay correction by attempting to model the echo path.
        /// </summary>
        public bool DelayCorrectionEnabled
        {
            get { return delay_correction_enabled_; }
            set
            {
                delay_correction_enabled_ = value;
                Configure();
            }
        }

        /// <summary>
        /// Unlike the other flags this one starts as true. Configure sends it at construction like
        /// every other default.
        /// </summary>
        private bool reported_delay_enabled_ = true;
        /// <summary>
        /// Enables use of the reported delay. Defaults to true.
        /// </summary>
        public bool ReportedDelayEnabled {
            get { return reported_delay_enabled_; }
            set
            {
                reported_delay_enabled_ = value;
                Configure();
            }
        }

        /// <summary>
        /// The native instance is created right away. sampleRate and scSampFreq go unchanged to
        /// WebRtcAec_Init, and a nonzero result from that call surfaces here as an
        /// InvalidOperationException.
        /// </summary>
        public WebRtcAec(int sampleRate, int scSampFreq = 48000)
        {
            this.sampleRate = sampleRate;
            this.scSampFreq = scSampFreq;

            CreateAndInit();
        }

        /// <summary>
        /// create and initialize WebRTC AEC.
        /// </summary>
        unsafe void CreateAndInit()
        {
            // This local shadows the status field, which only ProcessCaptureAudio uses.
            int status = 0;

            // destroy earlier webrtc handler, if exists
            if ((IntPtr.Size == 4 && handlePtr != 0) ||
                (IntPtr.Size == 8 && handlePtr64 != 0))
            {
                if (IntPtr.Size == 4)
                {
                    status = WebRtcAecMarshal.WebRtcAec_Free((IntPtr)handlePtr);
                }
                else if (IntPtr.Size == 8)
                {
                    status = WebRtcAecMarshal.WebRtcAec_Free((IntPtr)handlePtr64);
                }
                // A negative result throws before the fields are zeroed, so the old handle value
                // is kept.
                if (status < 0) throw new InvalidOperationException("Error occurred in WebRtcAec_Free(), result=" + status);
                // Zeroing both fields keeps this block from freeing the same handle twice if the
                // method runs again.
                handlePtr = 0;
                handlePtr64 = 0;
            }

            if (IntPtr.Size == 4)
            {
                // Pinning the field gives WebRtcAec_Create a stable address to write the new
                // handle into. Init then reads the field back as the handle value itself.
                fixed (int* handleRef = &handlePtr)
                {
                    status = WebRtcAecMarshal.WebRtcAec_Create((IntPtr)handleRef);
                    if (status != 0) throw new InvalidOperationException("WebRtcAec_Create error! result=" + status);

                    status = WebRtcAecMarshal.WebRtcAec_Init((IntPtr)handlePtr, sampleRate, scSampFreq);
                    if (status != 0) throw new InvalidOperationException("WebRtcAec: WebRtcAec_Init error! result=" + status);

                }
            }
            else if (IntPtr.Size == 8)
            {
                fixed (long* handleRef64 = &handlePtr64)
                {
                    status = WebRtcAecMarshal.WebRtcAec_Create((IntPtr)handleRef64);
                    if (status != 0) throw new InvalidOperationException("WebRtcAec_Create error! result=" + status);

                    status = WebRtcAecMarshal.WebRtcAec_Init((IntPtr)(handlePtr64), sampleRate, scSampFreq);
                    if (status != 0) throw new InvalidOperationException("WebRtcAec: WebRtcAec_Init error! result=" + status);
                }
            }

            // Applies the field defaults (moderate suppression and reported delay on, all other
            // flags off) to the freshly initialized instance.
            Configure();
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~WebRtcAec()
        {
            // Runs on the finalizer thread. If the handle is still zero it is passed to Free as
            // is. The result is not checked, because an exception here would end the process.
            if (IntPtr.Size == 4)
            {
                WebRtcAecMarshal.WebRtcAec_Free((IntPtr)(handlePtr));
            }
            else if (IntPtr.Size == 8)
            {
                WebRtcAecMarshal.WebRtcAec_Free((IntPtr)(handlePtr64));
            }
        }


        /// <summary>
        /// Rebuilds the full configuration from the fields on every call, so the order in which
        /// properties are set does not matter. The two delay switches go through their own native
        /// calls, whose results are not checked, and only the status from set_config can throw.
        /// </summary>
        void Configure()
        {
            var config = new WebRtcAecMarshal.AecConfig();

            // Each boolean becomes 1 or 0. nlpMode takes the enum's numeric value.
            config.metricsMode = (Int16)(metrics_enabled_ ? 1 : 0);
            config.nlpMode = (short)suppression_level_;
            config.skewMode = (Int16)(drift_compensation_enabled_ ? 1 : 0);
            config.delay_logging = delay_logging_enabled_ ? 1 : 0;

            int status = 0;
            if (IntPtr.Size == 4)
            {
                WebRtcAecMarshal.WebRtcAec_enable_delay_correction((IntPtr)handlePtr, delay_correction_enabled_ ? 1 : 0);
                WebRtcAecMarshal.WebRtcAec_enable_reported_delay((IntPtr)handlePtr, reported_delay_enabled_ ? 1 : 0);

                status = WebRtcAecMarshal.WebRtcAec_set_config((IntPtr)handlePtr, config);
            }
            else if (IntPtr.Size == 8)
            {
                WebRtcAecMarshal.WebRtcAec_enable_delay_correction((IntPtr)handlePtr64, delay_correction_enabled_ ? 1 : 0);
                WebRtcAecMarshal.WebRtcAec_enable_reported_delay((IntPtr)handlePtr64, reported_delay_enabled_ ? 1 : 0);

                status = WebRtcAecMarshal.WebRtcAec_set_config((IntPtr)handlePtr64, config);
            }
            // Keeps this object reachable until the native calls above have returned, so the
            // finalizer cannot free the handle while they still use it.
            GC.KeepAlive(this);
            if (status != 0) throw new InvalidOperationException("Error occurred in WebRtcAec_set_config(), result=" + status);
        }

        /**
        * Send render sound to WebRTCAEC.
        */
        public unsafe void ProcessRenderAudio(float[] LBandSamples, int num_samples = -1, int offset = 0)
        {
            // With the default of -1, the whole array is the frame; for example, 160 floats gives
            // num_samples = 160. Any nonzero offset then fails the bounds check below, so a
            // sub-range needs an explicit count.
            if (num_samples == -1) num_samples = LBandSamples.Length;
            // Capping the count at 160 also keeps the later Int16 cast from overflowing for
            // positive counts.
            if (num_samples > 160) throw new ArgumentOutOfRangeException("num_samples cannot exceed 160");
            // Example: a 320-sample buffer with offset 160 and num_samples 160 passes (160 + 160 =
            // 320). Offset 161 would throw.
            if (offset + num_samples > LBandSamples.Length) throw new ArgumentOutOfRangeException("buffer overflow");

            int status = -1;
            // Pinning keeps the array from moving while the native side reads through the offset
            // pointer.
            fixed (float* pLBandSamples = LBandSamples)
            {
                // Arithmetic on a float pointer advances by elements, so offset counts samples,
                // not bytes.
                IntPtr pLBandSamples_offset = new IntPtr(pLBandSamples + offset);
                unsafe
                {
                    if (IntPtr.Size == 4)
                    {
                        status = WebRtcAecMarshal.WebRtcAec_BufferFarend((IntPtr)handlePtr, pLBandSamples_offset, (short)num_samples);
                    }
                    else if (IntPtr.Size == 8)
                    {
                        status = WebRtcAecMarshal.WebRtcAec_BufferFarend((IntPtr)handlePtr64, pLBandSamples_offset, (short)num_samples);
                    }
                }
            }
            GC.KeepAlive(this);
            if (status != 0) throw new InvalidOperationException("Error from WebRtcAec_BufferFarend: " + status);
        }

        /// <summary>
        /// All four arrays must share one length, and the same offset and count select the range in
        /// each. Processed samples land at the same positions in the output arrays that they had in
        /// the inputs.
        /// </summary>
        public unsafe void ProcessCaptureAudio(float[] audioFrameLBand, float[] audioFrameHBand, float[] outFrameLBand, float[] outFrameHBand, int stream_delay_ms = 0, int num_samples = -1, int offset = 0)
        {
            if (num_samples == -1) num_samples = audioFrameLBand.Length;
            if (num_samples > 160) throw new ArgumentOutOfRangeException("num_samples cannot exceed 160");
            if (audioFrameLBand.Length != audioFrameHBand.Length) throw new ArgumentException("input bands are not both the same length!");
            if (outFrameLBand.Length != outFrameHBand.Length) throw new ArgumentException("output bands are not both the same length!");
            if (audioFrameLBand.Length != outFrameLBand.Length) throw new ArgumentException("input and output bands are not matching lengths!");
            if (offset + num_samples > audioFrameLBand.Length) throw new ArgumentOutOfRangeException("buffer overflow");
            // This check happens before any native call, so the frame is rejected without touching
            // the canceller's state.
            if (drift_compensation_enabled_ && !was_stream_drift_set_)
            {
                throw new InvalidOperationException("WebRtcAec: StreamParameterNotSetError: (drift_compensation_enabled_ && !was_stream_drift_set_)");
            }

            int result = 0;
            // Cleared first, so a failure later in the call leaves StreamHasEcho false instead of
            // reporting the previous frame.
            stream_has_echo_ = false;
            // Taking element 0 pins each of the four arrays for as long as the native calls use
            // them.
            fixed (float* pLBand = &audioFrameLBand[0], pHBand = &audioFrameHBand[0], pOutLBand = &outFrameLBand[0], pOutHBand = &outFrameHBand[0])
            {
                var pLBand_offset = new IntPtr(pLBand + offset);
                var pHBand_offset = new IntPtr(pHBand + offset);
                var pOutLBand_offset = new IntPtr(pOutLBand + offset);
                var pOutHBand_offset = new IntPtr(pOutHBand + offset);

                unsafe
                {
                    if (IntPtr.Size == 4)
                    {
                        // stream_drift_samples_ is passed as the skew whether or not drift
                        // compensation is on. stream_delay_ms is narrowed to Int16.
                        result = WebRtcAecMarshal.WebRtcAec_Process((IntPtr)handlePtr,
                            pLBand_offset, pHBand_offset, pOutLBand_offset, pOutHBand_offset,
                            (Int16)num_samples, (Int16)stream_delay_ms, stream_drift_samples_);
                    }
                    else if (IntPtr.Size == 8)
                    {
                        result = WebRtcAecMarshal.WebRtcAec_Process((IntPtr)handlePtr64,
                            pLBand_offset, pHBand_offset, pOutLBand_offset, pOutHBand_offset,
                            (Int16)num_samples, (Int16)stream_delay_ms, stream_drift_samples_);
                    }
                }

                // The bad-stream-parameter warning is treated as success, so the frame's output
                // stands and the echo status is still queried.
                if (result != ApmErrorMarshal.kNoError && result != ApmErrorMarshal.kBadStreamParameterWarning)
                {
                    throw new InvalidOperationException("Error from WebRtcAec_Process: " + result);
                }

                // The status field is the target the native echo-status call writes into. Pinning
                // it gives that call a stable address.
                status = 0;
                fixed (int* statusRef = &status)
                {
                    if (IntPtr.Size == 4)
                    {
                        result = WebRtcAecMarshal.WebRtcAec_get_echo_status((IntPtr)handlePtr, (IntPtr)statusRef);
                    }
                    else if (IntPtr.Size == 8)
                    {
                        result = WebRtcAecMarshal.WebRtcAec_get_echo_status((IntPtr)handlePtr64, (IntPtr)statusRef);
                    }
                    if (result != ApmErrorMarshal.kNoError) throw new InvalidOperationException("Error from WebRtcAec_get_echo_status: " + result);
                }
                // Any status other than 1 leaves StreamHasEcho false.
                if (status == 1) stream_has_echo_ = true;
            }

            // This line is reached only when nothing above threw, so a failed call leaves the
            // drift flag set for the retry.
            was_stream_drift_set_ = false;
        }

        /// <summary>
        /// Managed result of GetMetrics, with one level group for each of the four native
        /// statistics. Each call builds a new instance, so callers may keep it.
        /// </summary>
        public class WebRtcAec_Metrics
        {
            public class WebRtcAec_AecLevel
            {
                public int instant;
                public int average;
                public int maximum;
                public int minimum;
            }
            public WebRtcAec_AecLevel residual_echo_return_loss = new WebRtcAec_AecLevel();
            public WebRtcAec_AecLevel echo_return_loss = new WebRtcAec_AecLevel();
            public WebRtcAec_AecLevel echo_return_loss_enhancement = new WebRtcAec_AecLevel();
            public WebRtcAec_AecLevel a_nlp = new WebRtcAec_AecLevel();
        }

        /// <summary>
        /// Reused buffer that the native call fills. GetMetrics copies its values out every time,
        /// so returned objects never share storage with it.
        /// </summary>
        private WebRtcAecMarshal.AecMetrics metrics = new WebRtcAecMarshal.AecMetrics();
        public WebRtcAec_Metrics GetMetrics()
        {
            // This checks the managed flag, which Configure sent to the native side as
            // metricsMode.
            if (!metrics_enabled_) throw new InvalidOperationException("Metrics not enabled");

            int status = 0;
            unsafe
            {
                // Pins this object's own field so the native call can write all sixteen ints into
                // it in place.
                fixed (WebRtcAecMarshal.AecMetrics* metricsPtr = &metrics)
                {
                    if (IntPtr.Size == 4)
                    {
                        status = WebRtcAecMarshal.WebRtcAec_GetMetrics((IntPtr)handlePtr, (IntPtr)metricsPtr);
                    }
                    else if (IntPtr.Size == 8)
                    {
                        status = WebRtcAecMarshal.WebRtcAec_GetMetrics((IntPtr)handlePtr64, (IntPtr)metricsPtr);
                    }
                    if (status != ApmErrorMarshal.kNoError) throw new InvalidOperationException("Error from WebRtcAec_GetMetrics: " + status);
                }
            }

            {
                // Copies field by field, renaming max and min to maximum and minimum.
                var dest = new WebRtcAec_Metrics();

                dest.residual_echo_return_loss.instant = metrics.rerl.instant;
                dest.residual_echo_return_loss.average = metrics.rerl.average;
                dest.residual_echo_return_loss.maximum = metrics.rerl.max;
                dest.residual_echo_return_loss.minimum = metrics.rerl.min;

                dest.echo_return_loss.instant = metrics.erl.instant;
                dest.echo_return_loss.average = metrics.erl.average;
                dest.echo_return_loss.maximum = metrics.erl.max;
                dest.echo_return_loss.minimum = metrics.erl.min;

                dest.echo_return_loss_enhancement.instant = metrics.erle.instant;
                dest.echo_return_loss_enhancement.average = metrics.erle.average;
                dest.echo_return_loss_enhancement.maximum = metrics.erle.max;
                dest.echo_return_loss_enhancement.minimum = metrics.erle.min;

                dest.a_nlp.instant = metrics.aNlp.instant;
                dest.a_nlp.average = metrics.aNlp.average;
                dest.a_nlp.maximum = metrics.aNlp.max;
                dest.a_nlp.minimum = metrics.aNlp.min;

                return dest;
            }
        }

        /// <summary>
        /// The native call writes the median and standard deviation straight into the caller's
        /// variables through pinned references to them.
        /// </summary>
        public void GetDelayMetrics(ref int median, ref int std)
        {
            // Requires DelayLoggingEnabled, which Configure passes to the native side as
            // delay_logging.
            if (!delay_logging_enabled_) throw new InvalidOperationException("Delay logging not enabled");

            int status = 0;
            unsafe
            {
                fixed (int* medianPtr = &median, stdPtr = &std)
                {
                    if (IntPtr.Size == 4)
                    {
                        status = WebRtcAecMarshal.WebRtcAec_GetDelayMetrics((IntPtr)handlePtr, (IntPtr)medianPtr, (IntPtr)stdPtr);
                    }
                    else if (IntPtr.Size == 8)
                    {
                        status = WebRtcAecMarshal.WebRtcAec_GetDelayMetrics((IntPtr)handlePtr64, (IntPtr)medianPtr, (IntPtr)stdPtr);
                    }
                    if (status != ApmErrorMarshal.kNoError) throw new InvalidOperationException("Error from WebRtcAec_GetDelayMetrics: " + status);
                }
            }
            // Keeps the handle owner alive until the native call has returned.
            GC.KeepAlive(this);
        }
    }
}
