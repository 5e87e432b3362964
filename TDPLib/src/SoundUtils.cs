/*
 * Plays a looping alarm sound at full volume on the default playback device and later puts the
 * device's volume back. StartAlarm and StopAlarm share the static fields below. The first
 * StartAlarm saves the device's mute flag and volume in _lastState, forces maximum volume and
 * unmute, and plays an embedded WAV resource through LoopStream; StopAlarm writes the saved values
 * back and releases the playback objects. Whether _waveOut is null decides which branch each
 * method takes.
 */
using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using TDPLib.Properties;

namespace TDPLib
{
    public static class SoundUtils
    {
        static private MMDeviceEnumerator _devEnum;
        static private MMDevice _defaultDevice;
        static private WaveOut _waveOut;
        static private WaveFileReader _waveReader;

        private struct AudioSettings
        {
            public bool Mute;
            public float MasterVolumeLevel;
        }

        /// <summary>
        /// Written only when playback starts from idle, so repeated StartAlarm calls while playing
        /// cannot overwrite the pre-alarm values with the forced maximum.
        /// </summary>
        static private AudioSettings _lastState;

        public static void StartAlarm(TdpModule tdpModule, bool encryptDebugLog)
        {
            Utils.Verbose("StartAlarm: Alarm start.", tdpModule, encryptDebugLog);

            try
            {
                // A new enumerator is made on every call, after disposing the previous one, so the
                // default endpoint is looked up fresh.
                _devEnum?.Dispose();
                _devEnum = new MMDeviceEnumerator();
                if (_devEnum.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                {
                    _defaultDevice?.Dispose();
                    if (_waveOut == null)
                    {
                        Utils.Verbose("StartAlarm: _waveOut is null. Now create a new object.", tdpModule, encryptDebugLog);
                        // AudioEndpointを取得（スピーカーなど音が出る機器をエンドポイントという）
                        _defaultDevice = _devEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                        Utils.Verbose($"StartAlarm: DefaultAudioEndpoint is {_defaultDevice.FriendlyName}, state is {_defaultDevice.State}", tdpModule, encryptDebugLog);

                        // 音声設定を保存する
                        _lastState.Mute = _defaultDevice.AudioEndpointVolume.Mute;
                        // MasterVolumeLevel is in decibels; the same units are set from
                        // VolumeRange.MaxDecibels below and written back by StopAlarm.
                        _lastState.MasterVolumeLevel = _defaultDevice.AudioEndpointVolume.MasterVolumeLevel;

                        // 音量を最大、ミュートを解除する
                        _defaultDevice.AudioEndpointVolume.MasterVolumeLevel = _defaultDevice.AudioEndpointVolume.VolumeRange.MaxDecibels;
                        _defaultDevice.AudioEndpointVolume.Mute = false;
                        Utils.Verbose($"StartAlarm: Mute:{_lastState.Mute} VolumeLevel:{_lastState.MasterVolumeLevel}", tdpModule, encryptDebugLog);

                        // 波形出力ストリームを開き、音声ファイルを再生する
                        _waveReader = new WaveFileReader(Resources._01) { Position = 0 };
                        // LoopStream rewinds the reader at its end, so the sound repeats until
                        // StopAlarm stops the output.
                        var loopStream = new LoopStream(_waveReader);
                        var waveOut = new WaveOut();
                        waveOut.Init(loopStream);
                        waveOut.Play();
                        // The field is set only after Play returns, so if Init or Play throws, the
                        // next call takes this branch again and saves the device state anew.
                        _waveOut = waveOut;

                        Utils.Verbose("StartAlarm: Alarm started.", tdpModule, encryptDebugLog);
                    }
                    else
                    {
                        Utils.Verbose("StartAlarm: _waveOut is not null. Maybe still playing wav file.", tdpModule, encryptDebugLog);
                        // While playing, the endpoint is re-fetched, forced to maximum and unmuted
                        // again, undoing any change made since the alarm began; _lastState is left
                        // alone.
                        _defaultDevice = _devEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                        Utils.Verbose($"StartAlarm: DefaultAudioEndpoint is {_defaultDevice.FriendlyName}, state is {_defaultDevice.State}", tdpModule, encryptDebugLog);

                        // 音量を最大、ミュートを解除する
                        _defaultDevice.AudioEndpointVolume.MasterVolumeLevel = _defaultDevice.AudioEndpointVolume.VolumeRange.MaxDecibels;
                        _defaultDevice.AudioEndpointVolume.Mute = false;
                    }
                }
                else
                {
                    Utils.Verbose("StartAlarm: No Audio Endpoint is found.", tdpModule, encryptDebugLog);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so a failure after the volume was raised leaves
                // the volume raised.
                Utils.Verbose($"StartAlarm: Could not enumerate devices due to an exception: {e.Message}", tdpModule, encryptDebugLog);
            }
        }

        public static void StopAlarm(TdpModule tdpModule, bool encryptDebugLog)
        {
            if (_waveOut != null)
            {
                _devEnum?.Dispose();
                _devEnum = new MMDeviceEnumerator();
                if (_devEnum.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                {
                    // 音量を設定を戻す
                    _defaultDevice?.Dispose();
                    // Values are restored to whichever device is default now, which may not be the
                    // one they were saved from.
                    _defaultDevice = _devEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    Utils.Verbose($"StopAlarm: DefaultAudioEndpoint is {_defaultDevice.FriendlyName}, state is {_defaultDevice.State}", tdpModule, encryptDebugLog);
                    _defaultDevice.AudioEndpointVolume.MasterVolumeLevel = _lastState.MasterVolumeLevel;
                    _defaultDevice.AudioEndpointVolume.Mute = _lastState.Mute;
                }
                else
                {
                    Utils.Verbose("StopAlarm: No Audio Endpoint is found.", tdpModule, encryptDebugLog);
                }

                // 再生を終了する
                _waveOut.Stop();
                _waveOut.Dispose();
                _waveOut = null;
                _waveReader.Dispose();
                Utils.Verbose("StopAlarm: Alarm stopped.", tdpModule, encryptDebugLog);
            }
            else
            {
                Utils.Verbose("StopAlarm: Not playing...", tdpModule, encryptDebugLog);
            }
        }
    }
}
