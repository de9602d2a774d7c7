// Stand-in for the sound device: NAudio.WinMM's WaveOut calls winmm.dll, which these Linux
// machines lack, so the tests compile the core with this file in its place. It has one device and
// only the members the core calls. Play pulls the samples on its own thread at the device's pace
// (real time) and writes what it plays to JalriVex-WaveOut.wav in the temp folder, so a run here
// can be measured.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NAudio.Wave
{
    public struct WaveOutCapabilities
    {
        public string ProductName { get; set; }
    }

    public class WaveOut : IDisposable
    {
        public static string FilePath { get; } = Path.Combine(Path.GetTempPath(), "JalriVex-WaveOut.wav");

        private IWaveProvider? _provider;
        private Thread? _thread;
        private volatile bool _playing;

        public static int DeviceCount
        {
            get
            {
                return 1;
            }
        }

        public static WaveOutCapabilities GetCapabilities(int deviceNumber)
        {
            return new WaveOutCapabilities { ProductName = "WAV file (stand-in)" };
        }

        public int DeviceNumber { get; set; }

        public void Init(IWaveProvider provider)
        {
            _provider = provider;
        }

        public void Play()
        {
            var provider = _provider!;
            _playing = true;
            _thread = new Thread(() =>
            {
                var format = provider.WaveFormat;
                // 10 ms a block, whole frames, written no faster than a device would play them.
                var buffer = new byte[format.AverageBytesPerSecond / 100 / format.BlockAlign * format.BlockAlign];
                var clock = Stopwatch.StartNew();
                long written = 0;
                using (var writer = new WaveFileWriter(FilePath, format))
                {
                    while (_playing)
                    {
                        var read = provider.Read(buffer);
                        if (read == 0)
                        {
                            break;
                        }
                        writer.Write(buffer, 0, read);
                        written += read;
                        var ahead = (written * 1000 / format.AverageBytesPerSecond) - clock.ElapsedMilliseconds;
                        if (ahead > 0)
                        {
                            Thread.Sleep((int)ahead);
                        }
                    }
                }
            });
            _thread.Start();
        }

        public void Stop()
        {
            _playing = false;
            _thread?.Join();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
