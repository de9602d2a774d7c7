using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using JalriVex;
using Xunit;

namespace JalriVex.Tests
{
    /// <summary>
    /// Drives the shared core as the view model does, with the stand-in device recording what it
    /// plays. Every test here overwrites the same WAV, so they stay in this one class and run in turn.
    /// </summary>
    public class WMEditorCoreTests
    {
        private const int Rate = 44100;
        private readonly WMEditorCore _core = WMEditorHandleHolder.hWMEditorCore;

        public WMEditorCoreTests()
        {
            _core.SetSampleRate(Rate);
            _core.SetVolume(1.0f);
            _core.SetADSR(0, 0, 1.0f, 0);
            _core.StartNoteNo = 69;
            _core.EndNoteNo = 69;
            _core.StepNotes = 1;
            _core.TimerSpan = 10000;
            _core.SetWaveForm(new[] { Constant(1.0f, 32) }, 32, 1, 16, false);
        }

        [Fact]
        public void PlayPlaysEachNoteInTurn()
        {
            // A square wave, so rising zero crossings count the cycles.
            var square = Enumerable.Range(0, 32).Select(i => i < 16 ? 1.0f : -1.0f).ToArray();
            _core.SetWaveForm(new[] { square }, 32, 1, 16, false);
            _core.StartNoteNo = 69;
            _core.EndNoteNo = 81;
            _core.StepNotes = 12;
            _core.TimerSpan = 200;

            var samples = Record(() => Thread.Sleep(650));

            // 440 Hz, 880 Hz, then past EndNoteNo back to 440 Hz, counted over 0.1 s of each note.
            Assert.InRange(Cycles(samples, 0.05), 43, 45);
            Assert.InRange(Cycles(samples, 0.25), 87, 89);
            Assert.InRange(Cycles(samples, 0.45), 43, 45);
        }

        [Fact]
        public void StopReleasesTheNoteThenStops()
        {
            _core.SetADSR(0, 0, 1.0f, 0.2f);
            var playing = Task.Run(_core.Start);
            WaitFor(State.Playing);
            Thread.Sleep(100);

            _core.Stop();
            Assert.Equal(State.Stopping, _core.GetState());
            Assert.True(playing.Wait(5000));
            Assert.Equal(State.Stopped, _core.GetState());

            // The tail falls linearly from 1 to silence over the 0.2 s release.
            var samples = ReadWav();
            var releaseStart = Array.FindIndex(samples, s => s < 0.999f);
            Assert.InRange(samples[releaseStart + (Rate / 10)], 0.49f, 0.51f);
            Assert.InRange(samples[releaseStart + (Rate / 5) - 100], 0.001f, 0.02f);
            Assert.Equal(0.0f, samples[releaseStart + (Rate / 5) + 1]);
        }

        [Fact]
        public void EnvelopeRampsUpThenDecaysToTheSustainLevel()
        {
            _core.SetADSR(0.1f, 0.1f, 0.5f, 0);

            var samples = Record(() => Thread.Sleep(400));

            Assert.InRange(At(samples, 0.05), 0.49f, 0.51f);
            Assert.InRange(At(samples, 0.1), 0.99f, 1.0f);
            Assert.InRange(At(samples, 0.15), 0.74f, 0.76f);
            Assert.Equal(0.5f, At(samples, 0.3));
        }

        [Fact]
        public void WaveModurationStepsThroughTheWaveForms()
        {
            // 50 ms a waveform. The last is half the size long, as imported text can be: the rest
            // of each cycle is silent.
            var waves = new[] { Constant(0.2f, 32), Constant(0.4f, 32), Constant(0.6f, 16) };

            _core.SetWaveForm(waves, 32, 3, 50, true);
            var looped = Record(() => Thread.Sleep(300));
            Assert.Equal(0.2f, At(looped, 0.025));
            Assert.Equal(0.4f, At(looped, 0.075));
            Assert.Equal(0.6f, Window(looped, 0.11).Max());
            Assert.Equal(0.0f, Window(looped, 0.11).Min());
            Assert.Equal(0.2f, At(looped, 0.175));

            _core.SetWaveForm(waves, 32, 3, 50, false);
            var held = Record(() => Thread.Sleep(300));
            Assert.Equal(0.6f, Window(held, 0.16).Max());
            Assert.Equal(0.6f, Window(held, 0.21).Max());
        }

        [Fact]
        public void ChangesWhilePlayingSoundAtOnce()
        {
            _core.SetVolume(0.25f);

            var samples = Record(() =>
            {
                Thread.Sleep(100);
                _core.SetVolume(0.5f);
                Thread.Sleep(100);
                _core.SetWaveForm(new[] { Constant(0.5f, 32) }, 32, 1, 16, false);
                Thread.Sleep(100);
            });

            Assert.Equal(0.25f, samples[0]);
            Assert.Contains(0.5f, samples);
            Assert.Equal(0.25f, samples[Array.FindLastIndex(samples, s => s != 0.0f)]);
        }

        /// <summary>
        /// Starts the core on a task as Play does, stops it after whilePlaying, waits for Start to
        /// return and reads back what the device played.
        /// </summary>
        private float[] Record(Action whilePlaying)
        {
            var playing = Task.Run(_core.Start);
            WaitFor(State.Playing);
            whilePlaying();
            _core.Stop();
            Assert.True(playing.Wait(5000));
            return ReadWav();
        }

        private void WaitFor(State state)
        {
            for (var i = 0; i < 500 && _core.GetState() != state; ++i)
            {
                Thread.Sleep(10);
            }
            Assert.Equal(state, _core.GetState());
        }

        private static float[] ReadWav()
        {
            using (var reader = new WaveFileReader(WaveOut.FilePath))
            {
                var samples = new float[reader.SampleCount];
                reader.ToSampleProvider().Read(samples);
                return samples;
            }
        }

        private static float[] Constant(float level, int length)
        {
            return Enumerable.Repeat(level, length).ToArray();
        }

        private static float At(float[] samples, double seconds)
        {
            return samples[(int)(seconds * Rate)];
        }

        /// <summary>
        /// 20 ms from the given time: several cycles of A4.
        /// </summary>
        private static float[] Window(float[] samples, double seconds)
        {
            return samples.Skip((int)(seconds * Rate)).Take(Rate / 50).ToArray();
        }

        private static int Cycles(float[] samples, double seconds)
        {
            var cycles = 0;
            for (var i = (int)(seconds * Rate); i < (int)((seconds + 0.1) * Rate); ++i)
            {
                if (samples[i - 1] < 0 && samples[i] >= 0)
                {
                    ++cycles;
                }
            }
            return cycles;
        }
    }
}
