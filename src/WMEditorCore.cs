using System;
using System.Collections.Generic;
using System.Threading;
using NAudio.Wave;

namespace JalriVex
{
    /// <summary>
    /// Holds the one core, so every view model drives the same device and the same settings.
    /// </summary>
    public static class WMEditorHandleHolder
    {
        public static WMEditorCore hWMEditorCore { get; } = new WMEditorCore();
    }

    public enum State
    {
        Stopped,
        Playing,
        Stopping
    }

    /// <summary>
    /// Plays the wave memory through the sound device. The device pulls samples from Read on its
    /// own thread while the UI thread changes the settings, so both sides take the same lock.
    /// </summary>
    public class WMEditorCore : ISampleProvider
    {
        private readonly object _lock = new object();
        private readonly ManualResetEventSlim _released = new ManualResetEventSlim(false);
        private List<string> _deviceList = new List<string>();
        private int _playbackDevice;
        private int _sampleRate = 44100;
        private float _volume = 0.5f;
        private float _attack = 0;
        private float _decay = 0;
        private float _sustain = 1.0f;
        private float _release = 0;
        private float[][] _waves = { Array.Empty<float>() };
        private int _size = 1;
        private int _count = 1;
        private int _speed = 16;
        private bool _loop;
        private State _state = State.Stopped;

        // The sounding note, advanced only by Read.
        private int _noteNo;
        private long _noteSample;
        private long _releaseSample;
        private float _releaseLevel;
        private double _phase;

        /// <summary>
        /// The defaults hold A4 (440 Hz), so a first Play gives a steady tone.
        /// </summary>
        public int StartNoteNo { get; set; } = 69;
        public int EndNoteNo { get; set; } = 69;
        public int StepNotes { get; set; } = 1;
        public int TimerSpan { get; set; } = 500;

        public WaveFormat WaveFormat { get; private set; } = WaveFormat.CreateIeeeFloatWaveFormat(44100, 1);

        /// <summary>
        /// Reads the output devices once, so the list index is the device number that WaveOut takes.
        /// </summary>
        public void Init()
        {
            _deviceList = new List<string>();
            for (var i = 0; i < WaveOut.DeviceCount; ++i)
            {
                _deviceList.Add(WaveOut.GetCapabilities(i).ProductName);
            }
        }

        public List<string> GetPlaybackDeviceList()
        {
            return _deviceList;
        }

        /// <summary>
        /// The device is opened by the next Start, not the one already playing.
        /// </summary>
        public void SetPlaybackDevice(int deviceNumber)
        {
            _playbackDevice = deviceNumber;
        }

        public void SetSampleRate(int rate)
        {
            _sampleRate = rate;
        }

        /// <summary>
        /// Read scales every sample by the volume, so a change is heard at once.
        /// </summary>
        public void SetVolume(float volume)
        {
            _volume = volume;
        }

        public float GetVolume()
        {
            return _volume;
        }

        /// <summary>
        /// Attack, decay and release are in seconds; sustain is a level from 0 to 1.
        /// </summary>
        public void SetADSR(float attack, float decay, float sustain, float release)
        {
            lock (_lock)
            {
                _attack = attack;
                _decay = decay;
                _sustain = sustain;
                _release = release;
            }
        }

        /// <summary>
        /// Takes count waveforms of size samples, each -1 to 1, stepped every speed milliseconds.
        /// It is called from the UI thread on every slider change, so the new waveforms are swapped
        /// in under the lock and the next sample already reads them.
        /// </summary>
        public void SetWaveForm(float[][] waves, int size, int count, int speed, bool loop)
        {
            lock (_lock)
            {
                _waves = waves;
                _size = size;
                _count = count;
                _speed = speed;
                _loop = loop;
            }
        }

        /// <summary>
        /// Plays until Stop has released the note, then closes the device. It blocks for the whole
        /// playback, so the view model runs it on a worker task.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_sampleRate, 1);
                _noteNo = StartNoteNo;
                _noteSample = 0;
                _releaseSample = 0;
                _phase = 0;
                _released.Reset();
            }
            try
            {
                using (var waveOut = new WaveOut())
                {
                    waveOut.DeviceNumber = _playbackDevice;
                    waveOut.Init(this.ToWaveProvider());
                    lock (_lock)
                    {
                        _state = State.Playing;
                    }
                    waveOut.Play();
                    _released.Wait();
                    waveOut.Stop();
                }
            }
            finally
            {
                // Also after a device error, so that Play never waits on Stopping for ever.
                lock (_lock)
                {
                    _state = State.Stopped;
                }
            }
        }

        /// <summary>
        /// Returns at once. The note is released in Read, and Start ends when the release has.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (_state == State.Playing)
                {
                    _state = State.Stopping;
                }
            }
        }

        public State GetState()
        {
            lock (_lock)
            {
                return _state;
            }
        }

        public int Read(Span<float> buffer)
        {
            lock (_lock)
            {
                for (var i = 0; i < buffer.Length; ++i)
                {
                    buffer[i] = NextSample();
                }
            }
            return buffer.Length;
        }

        /// <summary>
        /// One sample: the waveform read stepwise at the note's pitch, times envelope and volume.
        /// </summary>
        private float NextSample()
        {
            var rate = (double)WaveFormat.SampleRate;
            if (_state == State.Playing && _noteSample >= TimerSpan * rate / 1000.0)
            {
                // Each new note restarts the envelope and the waveform sequence.
                _noteNo = _noteNo + StepNotes > EndNoteNo ? StartNoteNo : _noteNo + StepNotes;
                _noteSample = 0;
            }
            var time = _noteSample++ / rate;
            float level;
            if (_state == State.Stopping)
            {
                // The release falls linearly from the level the note had when Stop was called.
                var releaseTime = _releaseSample++ / rate;
                if (releaseTime >= _release)
                {
                    _released.Set();
                    return 0.0f;
                }
                level = _releaseLevel * (float)(1.0 - (releaseTime / _release));
            }
            else
            {
                level = _releaseLevel = Envelope(time);
            }

            var index = (int)(time * 1000.0 / _speed);
            if (index >= _count)
            {
                index = _loop ? index % _count : _count - 1;
            }
            var wave = _waves[index];
            // Imported entries can be shorter than the size; their missing samples are silent.
            var sampleIndex = (int)(_phase * _size);
            var sample = sampleIndex < wave.Length ? wave[sampleIndex] : 0.0f;

            // Note 69 is 440 Hz, 12 notes an octave.
            _phase += 440.0 * Math.Pow(2.0, (_noteNo - 69) / 12.0) / rate;
            _phase -= Math.Floor(_phase);
            return sample * level * _volume;
        }

        /// <summary>
        /// A linear attack to 1, a linear decay to the sustain level, then the sustain level. A
        /// stage of zero seconds is skipped.
        /// </summary>
        private float Envelope(double time)
        {
            if (time < _attack)
            {
                return (float)(time / _attack);
            }
            if (time < _attack + _decay)
            {
                return (float)(1.0 - ((1.0 - _sustain) * (time - _attack) / _decay));
            }
            return _sustain;
        }
    }
}
