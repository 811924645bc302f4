// Stand-in for libVAD, the native WebRTC audio-processing library that the NOpus WebRtc* wrapper
// classes P/Invoke. The original can't be had; this shim exports the C calls that the wrappers
// make, with the signatures in src/*Marshal.cs, and hands each one on to Debian's
// libwebrtc-audio-processing (0.3). Only the high-pass filter, which 0.3 does not export, and the
// small AgcManager_* C API over 0.3's webrtc::AgcManagerDirect are written here.
//
// 0.3 is not linked: its names clash with the ones exported here. It is opened with RTLD_DEEPBIND
// so that its own internal calls stay inside it.
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include "webrtc/modules/audio_processing/include/audio_processing.h"

#define EXPORT extern "C" __attribute__((visibility("default")))

static void* Lookup(const char* name) {
  static void* lib = [] {
    void* handle = dlopen("libwebrtc_audio_processing.so.1", RTLD_NOW | RTLD_LOCAL | RTLD_DEEPBIND);
    if (handle == NULL) {
      fprintf(stderr, "libVAD: %s\n", dlerror());
      abort();
    }
    return handle;
  }();
  return dlsym(lib, name);
}

// Declares a local pointer NAME_ to 0.3's function NAME with the given 0.3 signature.
#define NATIVE(name, ret, ...) \
  static ret (*const name##_)(__VA_ARGS__) = (ret (*)(__VA_ARGS__))Lookup(#name)

// 0.3's *_Create return the instance; the old calls write it through their argument.
#define CREATE(name)                  \
  EXPORT int name##_Create(void** handle) { \
    NATIVE(name##_Create, void*, void);     \
    *handle = name##_Create_();             \
    return *handle != NULL ? 0 : -1;        \
  }
// 0.3's *_Free return nothing; the old calls return 0, also for a null handle.
#define FREE(name)                     \
  EXPORT int name##_Free(void* handle) {     \
    NATIVE(name##_Free, void, void*);        \
    if (handle != NULL) name##_Free_(handle); \
    return 0;                                \
  }

// ---- VAD ----
CREATE(WebRtcVad)
FREE(WebRtcVad)

EXPORT int WebRtcVad_Init(void* handle) {
  NATIVE(WebRtcVad_Init, int, void*);
  return WebRtcVad_Init_(handle);
}

EXPORT int WebRtcVad_set_mode(void* handle, int mode) {
  NATIVE(WebRtcVad_set_mode, int, void*, int);
  return WebRtcVad_set_mode_(handle, mode);
}

EXPORT int WebRtcVad_Process(void* handle, int fs, const int16_t* audio_frame, int frame_length) {
  NATIVE(WebRtcVad_Process, int, void*, int, const int16_t*, size_t);
  return WebRtcVad_Process_(handle, fs, audio_frame, (size_t)frame_length);
}

EXPORT int WebRtcVad_ValidRateAndFrameLength(int rate, int frame_length) {
  NATIVE(WebRtcVad_ValidRateAndFrameLength, int, int, size_t);
  return WebRtcVad_ValidRateAndFrameLength_(rate, (size_t)frame_length);
}

// ---- Splitting filter ----
EXPORT void WebRtcSpl_AnalysisQMF(const int16_t* in_data, int in_data_length, int16_t* low_band,
                                  int16_t* high_band, int32_t* filter_state1, int32_t* filter_state2) {
  NATIVE(WebRtcSpl_AnalysisQMF, void, const int16_t*, size_t, int16_t*, int16_t*, int32_t*, int32_t*);
  WebRtcSpl_AnalysisQMF_(in_data, (size_t)in_data_length, low_band, high_band, filter_state1, filter_state2);
}

EXPORT void WebRtcSpl_SynthesisQMF(const int16_t* low_band, const int16_t* high_band, int band_length,
                                   int16_t* out_data, int32_t* filter_state1, int32_t* filter_state2) {
  NATIVE(WebRtcSpl_SynthesisQMF, void, const int16_t*, const int16_t*, size_t, int16_t*, int32_t*, int32_t*);
  WebRtcSpl_SynthesisQMF_(low_band, high_band, (size_t)band_length, out_data, filter_state1, filter_state2);
}

// ---- Noise suppression ----
CREATE(WebRtcNs)
FREE(WebRtcNs)

EXPORT int WebRtcNs_Init(void* handle, int fs) {
  NATIVE(WebRtcNs_Init, int, void*, uint32_t);
  return WebRtcNs_Init_(handle, (uint32_t)fs);
}

EXPORT int WebRtcNs_set_policy(void* handle, int mode) {
  NATIVE(WebRtcNs_set_policy, int, void*, int);
  return WebRtcNs_set_policy_(handle, mode);
}

EXPORT void WebRtcNs_Analyze(void* handle, const float* spframe) {
  NATIVE(WebRtcNs_Analyze, void, void*, const float*);
  WebRtcNs_Analyze_(handle, spframe);
}

EXPORT void WebRtcNs_Process(void* handle, const float* const* spframe, int num_bands, float* const* outframe) {
  NATIVE(WebRtcNs_Process, void, void*, const float* const*, size_t, float* const*);
  WebRtcNs_Process_(handle, spframe, (size_t)num_bands, outframe);
}

EXPORT float WebRtcNs_prior_speech_probability(void* handle) {
  NATIVE(WebRtcNs_prior_speech_probability, float, void*);
  return WebRtcNs_prior_speech_probability_(handle);
}

// ---- Gain control ----
struct AgcConfig {
  int16_t targetLevelDbfs;
  int16_t compressionGaindB;
  uint8_t limiterEnable;
};

CREATE(WebRtcAgc)
FREE(WebRtcAgc)

EXPORT int WebRtcAgc_Init(void* handle, int32_t min_level, int32_t max_level, int16_t mode, int32_t fs) {
  NATIVE(WebRtcAgc_Init, int, void*, int32_t, int32_t, int16_t, uint32_t);
  return WebRtcAgc_Init_(handle, min_level, max_level, mode, (uint32_t)fs);
}

EXPORT int WebRtcAgc_set_config(void* handle, AgcConfig config) {
  NATIVE(WebRtcAgc_set_config, int, void*, AgcConfig);
  return WebRtcAgc_set_config_(handle, config);
}

EXPORT int WebRtcAgc_AddFarend(void* handle, const int16_t* in_far, int16_t samples) {
  NATIVE(WebRtcAgc_AddFarend, int, void*, const int16_t*, size_t);
  return WebRtcAgc_AddFarend_(handle, in_far, (size_t)samples);
}

EXPORT int WebRtcAgc_AddMic(void* handle, int16_t* const* in_mic, int16_t num_bands, int16_t samples) {
  NATIVE(WebRtcAgc_AddMic, int, void*, int16_t* const*, size_t, size_t);
  return WebRtcAgc_AddMic_(handle, in_mic, (size_t)num_bands, (size_t)samples);
}

EXPORT int WebRtcAgc_VirtualMic(void* handle, int16_t* const* in_mic, int16_t num_bands, int16_t samples,
                                int32_t mic_level_in, int32_t* mic_level_out) {
  NATIVE(WebRtcAgc_VirtualMic, int, void*, int16_t* const*, size_t, size_t, int32_t, int32_t*);
  return WebRtcAgc_VirtualMic_(handle, in_mic, (size_t)num_bands, (size_t)samples, mic_level_in, mic_level_out);
}

EXPORT int WebRtcAgc_Process(void* handle, const int16_t* const* in_near, int16_t num_bands, int16_t samples,
                             int16_t* const* out, int32_t in_mic_level, int32_t* out_mic_level, int16_t echo,
                             uint8_t* saturation_warning) {
  NATIVE(WebRtcAgc_Process, int, void*, const int16_t* const*, size_t, size_t, int16_t* const*, int32_t,
         int32_t*, int16_t, uint8_t*);
  return WebRtcAgc_Process_(handle, in_near, (size_t)num_bands, (size_t)samples, out, in_mic_level,
                            out_mic_level, echo, saturation_warning);
}

// ---- Echo cancellation ----
struct AecConfig {
  int16_t nlpMode;
  int16_t skewMode;
  int16_t metricsMode;
  int delay_logging;
};

// 0.3's Process needs the band count, which the rate given to Init fixes, so the old handle
// keeps the rate beside the 0.3 instance.
struct Aec {
  void* instance;
  int32_t sample_rate;
};

EXPORT int WebRtcAec_Create(Aec** handle) {
  NATIVE(WebRtcAec_Create, void*, void);
  void* instance = WebRtcAec_Create_();
  if (instance == NULL) return -1;
  *handle = new Aec{instance, 0};
  return 0;
}

EXPORT int WebRtcAec_Free(Aec* handle) {
  NATIVE(WebRtcAec_Free, void, void*);
  if (handle != NULL) {
    WebRtcAec_Free_(handle->instance);
    delete handle;
  }
  return 0;
}

EXPORT int WebRtcAec_Init(Aec* handle, int32_t samp_freq, int32_t sc_samp_freq) {
  NATIVE(WebRtcAec_Init, int32_t, void*, int32_t, int32_t);
  // The old calls take at most two bands, so 0.3's 48 kHz (three bands) is refused.
  if (samp_freq != 8000 && samp_freq != 16000 && samp_freq != 32000) return -1;
  handle->sample_rate = samp_freq;
  return WebRtcAec_Init_(handle->instance, samp_freq, sc_samp_freq);
}

EXPORT int WebRtcAec_BufferFarend(Aec* handle, const float* farend, int16_t samples) {
  NATIVE(WebRtcAec_BufferFarend, int32_t, void*, const float*, size_t);
  return WebRtcAec_BufferFarend_(handle->instance, farend, (size_t)samples);
}

EXPORT int WebRtcAec_Process(Aec* handle, const float* nearend, const float* nearend_h, float* out,
                             float* out_h, int16_t samples, int16_t ms_in_snd_card_buf, int32_t skew) {
  NATIVE(WebRtcAec_Process, int32_t, void*, const float* const*, size_t, float* const*, size_t, int16_t, int32_t);
  const float* near_bands[2] = {nearend, nearend_h};
  float* out_bands[2] = {out, out_h};
  size_t num_bands = handle->sample_rate == 32000 ? 2 : 1;
  return WebRtcAec_Process_(handle->instance, near_bands, num_bands, out_bands, (size_t)samples,
                            ms_in_snd_card_buf, skew);
}

EXPORT int WebRtcAec_set_config(Aec* handle, AecConfig config) {
  NATIVE(WebRtcAec_set_config, int, void*, AecConfig);
  return WebRtcAec_set_config_(handle->instance, config);
}

EXPORT int WebRtcAec_get_echo_status(Aec* handle, int* status) {
  NATIVE(WebRtcAec_get_echo_status, int, void*, int*);
  return WebRtcAec_get_echo_status_(handle->instance, status);
}

EXPORT int WebRtcAec_GetMetrics(Aec* handle, void* metrics) {
  NATIVE(WebRtcAec_GetMetrics, int, void*, void*);
  return WebRtcAec_GetMetrics_(handle->instance, metrics);
}

EXPORT int WebRtcAec_GetDelayMetrics(Aec* handle, int* median, int* std) {
  NATIVE(WebRtcAec_GetDelayMetrics, int, void*, int*, int*, float*);
  float fraction_poor_delays;
  return WebRtcAec_GetDelayMetrics_(handle->instance, median, std, &fraction_poor_delays);
}

EXPORT void WebRtcAec_enable_delay_correction(Aec* handle, int enable) {
  NATIVE(WebRtcAec_aec_core, void*, void*);
  NATIVE(WebRtcAec_enable_extended_filter, void, void*, int);
  WebRtcAec_enable_extended_filter_(WebRtcAec_aec_core_(handle->instance), enable);
}

// 0.3 has no switch for the reported delay. Its closest is delay-agnostic mode, which estimates
// the delay itself instead of using the reported one, so it is on when the reported delay is off.
EXPORT void WebRtcAec_enable_reported_delay(Aec* handle, int enable) {
  NATIVE(WebRtcAec_aec_core, void*, void*);
  NATIVE(WebRtcAec_enable_delay_agnostic, void, void*, int);
  WebRtcAec_enable_delay_agnostic_(WebRtcAec_aec_core_(handle->instance), !enable);
}

// ---- High-pass filter ----
// Second-order IIR in Q12, filtering in place:
//   y[n] = b0*x[n] + b1*x[n-1] + b2*x[n-2] + a1*y[n-1] + a2*y[n-2]
// with taps {b0, b1, b2, a1, a2}. The state is the caller's block (WebRtcHpfMarshal.FilterState).
// y[0..1] and y[2..3] hold y[n-1] and y[n-2] as 32-bit values in Q12, so that the feedback keeps
// the fraction; the output is rounded and saturated to int16.
struct FilterState {
  int16_t y[4];
  int16_t x[2];
  const int16_t* ba;
};

static const int16_t kFilterCoefficients8kHz[5] = {3798, -7596, 3798, 7807, -3733};
static const int16_t kFilterCoefficients[5] = {4012, -8024, 4012, 8002, -3913};
static const int64_t kMaxOutputQ12 = (int64_t)INT16_MAX << 12;
static const int64_t kMinOutputQ12 = (int64_t)INT16_MIN << 12;

EXPORT int WebRtcHpf_InitializeFilter(FilterState* hpf, int sample_rate_hz) {
  if (hpf == NULL) return -1;
  memset(hpf->y, 0, sizeof(hpf->y));
  memset(hpf->x, 0, sizeof(hpf->x));
  hpf->ba = sample_rate_hz == 8000 ? kFilterCoefficients8kHz : kFilterCoefficients;
  return 0;
}

EXPORT int WebRtcHpf_Filter(FilterState* hpf, int16_t* data, int length) {
  if (hpf == NULL || data == NULL) return -1;
  const int16_t* ba = hpf->ba;
  int32_t y1, y2;
  memcpy(&y1, &hpf->y[0], sizeof(y1));
  memcpy(&y2, &hpf->y[2], sizeof(y2));
  for (int i = 0; i < length; i++) {
    int64_t y = (int64_t)ba[0] * data[i] + (int64_t)ba[1] * hpf->x[0] + (int64_t)ba[2] * hpf->x[1] +
                (((int64_t)ba[3] * y1 + (int64_t)ba[4] * y2) >> 12);
    if (y > kMaxOutputQ12) y = kMaxOutputQ12;
    if (y < kMinOutputQ12) y = kMinOutputQ12;
    hpf->x[1] = hpf->x[0];
    hpf->x[0] = data[i];
    y2 = y1;
    y1 = (int32_t)y;
    data[i] = (int16_t)((y + 2048) >> 12);
  }
  memcpy(&hpf->y[0], &y1, sizeof(y1));
  memcpy(&hpf->y[2], &y2, sizeof(y2));
  return 0;
}

// ---- AgcManager: a C API over 0.3's webrtc::AgcManagerDirect ----
namespace webrtc {
// As declared beside AgcManagerDirect in 0.3; its header is not shipped.
class VolumeCallbacks {
 public:
  virtual ~VolumeCallbacks() {}
  virtual void SetMicVolume(int volume) = 0;
  virtual int GetMicVolume() = 0;
};
}  // namespace webrtc

// The digital gain stage that AgcManagerDirect steers. It only keeps what it is set to: the
// caller reads the compression gain and hands it to its own WebRtcAgc.
class RecordingGainControl : public webrtc::GainControl {
 public:
  int Enable(bool enable) override { enabled_ = enable; return 0; }
  bool is_enabled() const override { return enabled_; }
  int set_stream_analog_level(int level) override { analog_level_ = level; return 0; }
  int stream_analog_level() override { return analog_level_; }
  int set_mode(Mode mode) override { mode_ = mode; return 0; }
  Mode mode() const override { return mode_; }
  int set_target_level_dbfs(int level) override { target_level_dbfs_ = level; return 0; }
  int target_level_dbfs() const override { return target_level_dbfs_; }
  int set_compression_gain_db(int gain) override { compression_gain_db_ = gain; return 0; }
  int compression_gain_db() const override { return compression_gain_db_; }
  int enable_limiter(bool enable) override { limiter_enabled_ = enable; return 0; }
  bool is_limiter_enabled() const override { return limiter_enabled_; }
  int set_analog_level_limits(int minimum, int maximum) override {
    minimum_level_ = minimum;
    maximum_level_ = maximum;
    return 0;
  }
  int analog_level_minimum() const override { return minimum_level_; }
  int analog_level_maximum() const override { return maximum_level_; }
  bool stream_is_saturated() const override { return false; }

 private:
  bool enabled_ = false;
  int analog_level_ = 0;
  Mode mode_ = kFixedDigital;
  int target_level_dbfs_ = 0;
  int compression_gain_db_ = 0;
  bool limiter_enabled_ = false;
  int minimum_level_ = 0;
  int maximum_level_ = 255;
};

// A virtual microphone volume. It starts at full scale: at 0 AgcManagerDirect's SetLevel does
// nothing.
class VirtualVolume : public webrtc::VolumeCallbacks {
 public:
  void SetMicVolume(int volume) override { volume_ = volume; }
  int GetMicVolume() override { return volume_; }

 private:
  int volume_ = 255;
};

struct AgcManager {
  // Room for the 0.3 object (80 bytes on 64-bit), built and destroyed through its exports.
  alignas(16) unsigned char direct[256];
  RecordingGainControl gain_control;
  VirtualVolume volume;
  // capture_muted() is inline in 0.3, so the flag is kept here.
  bool capture_muted = false;
};

EXPORT void AgcManager_Create(AgcManager** handle) {
  NATIVE(_ZN6webrtc16AgcManagerDirectC1EPNS_11GainControlEPNS_15VolumeCallbacksEi, void, void*,
         webrtc::GainControl*, webrtc::VolumeCallbacks*, int);
  AgcManager* manager = new AgcManager();
  _ZN6webrtc16AgcManagerDirectC1EPNS_11GainControlEPNS_15VolumeCallbacksEi_(
      manager->direct, &manager->gain_control, &manager->volume, webrtc::kAgcStartupMinVolume);
  *handle = manager;
}

EXPORT void AgcManager_Destroy(AgcManager* handle) {
  NATIVE(_ZN6webrtc16AgcManagerDirectD1Ev, void, void*);
  if (handle == NULL) return;
  _ZN6webrtc16AgcManagerDirectD1Ev_(handle->direct);
  delete handle;
}

EXPORT int AgcManager_Initialize(AgcManager* handle) {
  NATIVE(_ZN6webrtc16AgcManagerDirect10InitializeEv, int, void*);
  return _ZN6webrtc16AgcManagerDirect10InitializeEv_(handle->direct);
}

EXPORT void AgcManager_AnalyzePreProcess(AgcManager* handle, int16_t* audio, int num_channels,
                                         int samples_per_channel) {
  NATIVE(_ZN6webrtc16AgcManagerDirect17AnalyzePreProcessEPsim, void, void*, int16_t*, int, size_t);
  _ZN6webrtc16AgcManagerDirect17AnalyzePreProcessEPsim_(handle->direct, audio, num_channels,
                                                       (size_t)samples_per_channel);
}

EXPORT void AgcManager_Process(AgcManager* handle, const int16_t* audio, int length, int sample_rate_hz,
                               int* new_compression_gain_db) {
  NATIVE(_ZN6webrtc16AgcManagerDirect7ProcessEPKsmi, void, void*, const int16_t*, size_t, int);
  _ZN6webrtc16AgcManagerDirect7ProcessEPKsmi_(handle->direct, audio, (size_t)length, sample_rate_hz);
  *new_compression_gain_db = handle->gain_control.compression_gain_db();
}

EXPORT void AgcManager_SetLevel(AgcManager* handle, int new_level) {
  NATIVE(_ZN6webrtc16AgcManagerDirect8SetLevelEi, void, void*, int);
  _ZN6webrtc16AgcManagerDirect8SetLevelEi_(handle->direct, new_level);
}

EXPORT void AgcManager_SetMaxLevel(AgcManager* handle, int level) {
  NATIVE(_ZN6webrtc16AgcManagerDirect11SetMaxLevelEi, void, void*, int);
  _ZN6webrtc16AgcManagerDirect11SetMaxLevelEi_(handle->direct, level);
}

EXPORT void AgcManager_SetCaptureMuted(AgcManager* handle, bool muted) {
  NATIVE(_ZN6webrtc16AgcManagerDirect15SetCaptureMutedEb, void, void*, bool);
  _ZN6webrtc16AgcManagerDirect15SetCaptureMutedEb_(handle->direct, muted);
  handle->capture_muted = muted;
}

EXPORT bool AgcManager_capture_muted(AgcManager* handle) {
  return handle->capture_muted;
}

EXPORT float AgcManager_voice_probability(AgcManager* handle) {
  NATIVE(_ZN6webrtc16AgcManagerDirect17voice_probabilityEv, float, void*);
  return _ZN6webrtc16AgcManagerDirect17voice_probabilityEv_(handle->direct);
}
