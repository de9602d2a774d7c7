/*
 * Backs a WPF editor for a short wavetable. Its sliders hold levels from 0 to 1, and a list of
 * stored frames can be played through the core or moved to and from the clipboard as text. The
 * constructor starts the core, reads the device list and loads settings. Window_Loaded then adopts
 * the window's sliders, sends every slider change to the core and restores settings.
 * InitCommandBindings wires each routed command to a private handler. Most handlers read or write
 * SliderCollection by index up to WaveFormSize, so they need Window_Loaded to have run with Window
 * set and at least that many sliders present. Window_Closing stops playback and writes the
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace JalriVex
{
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Every command below is bound in InitCommandBindings to the private handler of the same
        /// stem. Only the Generate commands and PlaybackDeviceSelect read e.Parameter.
        /// </summary>
        public static RoutedCommand PlayCommand { get; } = new RoutedCommand("PlayCommand", typeof(MainWindow));
        public static RoutedCommand StopCommand { get; } = new RoutedCommand("StopCommand", typeof(MainWindow));
        public static RoutedCommand MoveToLeftCommand { get; } = new RoutedCommand("MoveToLeftCommand", typeof(MainWindow));
        public static RoutedCommand MoveToRightCommand { get; } = new RoutedCommand("MoveToRightCommand", typeof(MainWindow));
        public static RoutedCommand MoveToUpperCommand { get; } = new RoutedCommand("MoveToUpperCommand", typeof(MainWindow));
        public static RoutedCommand MoveToLowerCommand { get; } = new RoutedCommand("MoveToLowerCommand", typeof(MainWindow));
        public static RoutedCommand ReverseHorizontalCommand { get; } = new RoutedCommand("ReverseHorizontalCommand", typeof(MainWindow));
        public static RoutedCommand ReverseVerticalCommand { get; } = new RoutedCommand("ReverseVerticalCommand", typeof(MainWindow));
        public static RoutedCommand RightHalfReverseHorizontalCommand { get; } = new RoutedCommand("RightHalfReverseHorizontalCommand", typeof(MainWindow));
        public static RoutedCommand RightHalfReverseVerticalCommand { get; } = new RoutedCommand("RightHalfReverseVerticalCommand", typeof(MainWindow));
        public static RoutedCommand CopyCommand { get; } = new RoutedCommand("CopyCommand", typeof(MainWindow));
        public static RoutedCommand ReverseCopyCommand { get; } = new RoutedCommand("ReverseCopyCommand", typeof(MainWindow));
        public static RoutedCommand ResetCommand { get; } = new RoutedCommand("ResetCommand", typeof(MainWindow));
        public static RoutedCommand GenerateSineCommand { get; } = new RoutedCommand("GenerateSineCommand", typeof(MainWindow));
        public static RoutedCommand GenerateSawCommand { get; } = new RoutedCommand("GenerateSawCommand", typeof(MainWindow));
        public static RoutedCommand GenerateTriangleCommand { get; } = new RoutedCommand("GenerateTriangleCommand", typeof(MainWindow));
        public static RoutedCommand GeneratePulseCommand { get; } = new RoutedCommand("GeneratePulseCommand", typeof(MainWindow));
        public static RoutedCommand AddWaveFormCollectionCommand { get; } = new RoutedCommand("AddWaveFormCollectionCommand", typeof(MainWindow));
        public static RoutedCommand RemoveWaveFormCollectionCommand { get; } = new RoutedCommand("RemoveWaveFormCollectionCommand", typeof(MainWindow));
        public static RoutedCommand UpdateWaveFormCommand { get; } = new RoutedCommand("UpdateWaveFormCommand", typeof(MainWindow));
        public static RoutedCommand InterpolationCommand { get; } = new RoutedCommand("InterpolationCommand", typeof(MainWindow));
        public static RoutedCommand OutputClipboardCommand { get; } = new RoutedCommand("OutputClipboardCommand", typeof(MainWindow));
        public static RoutedCommand InputClipboardCommand { get; } = new RoutedCommand("InputClipboardCommand", typeof(MainWindow));
        public static RoutedCommand PlaybackDeviceSelectCommand { get; } = new RoutedCommand("PlaybackDeviceSelectCommand", typeof(MainWindow));

        /// <summary>
        /// Read once from a static field when the view model is built. Every playback call in this
        /// class goes to that object.
        /// </summary>
        public WMEditorCore Core { get; } = WMEditorHandleHolder.hWMEditorCore;

        /// <summary>
        /// The envelope is kept here because each setter below must send all four values to the
        /// core together. The defaults are zero attack, decay and release, with full sustain.
        /// </summary>
        private float _attack = 0;
        private float _decay = 0;
        private float _sustain = 1.0f;
        private float _release = 0;

        /// <summary>
        /// This is used as a count of levels, not of bits: the top level is BitDepth - 1. With 16,
        /// slider 1.0 becomes level 15, which is one hex digit "f". It must be at least 2, since
        /// BitDepth - 1 is a divisor throughout.
        /// </summary>
        public int BitDepth { get; set; } = 16;
        /// <summary>
        /// This is how many sliders the handlers, the playback conversion and the export read.
        /// SliderCollection must hold at least this many.
        /// </summary>
        public int WaveFormSize { get; set; } = 32;
        public int WaveModurationSpeed { get; set; } = 16;
        /// <summary>
        /// This is how many frames Interpolation inserts between each adjacent pair of stored
        /// frames. At 0 it inserts nothing.
        /// </summary>
        public int InterpolationNum { get; set; } = 1;
        private int _sampleRate = 44100;

        /// <summary>
        /// This starts empty and is replaced in Window_Loaded by the window's own slider list, so
        /// both refer to one list. The handlers keep slider values within 0 to 1.
        /// </summary>
        public List<SimpleSlider> SliderCollection { get; set; } = new List<SimpleSlider>();
        /// <summary>
        /// Each entry is a copy of slider values from 0 to 1. Entries can differ in length after a
        /// multi-line import. Adding, inserting or removing entries notifies the view, but editing
        /// inside an entry does not.
        /// </summary>
        public ObservableCollection<List<double>> WaveFormCollection { get; } = new ObservableCollection<List<double>>();

        public enum OutputFormatEnum
        {
            Decimal,
            Hex,
            HexDoller,
            Hex0x,
            GBMC
        }
        /// <summary>
        /// Selects the text form OutputText writes. StringToIntList recognises the "$" and "0x"
        /// prefixes when reading text back in.
        /// </summary>
        public OutputFormatEnum OutputFormat { get; set; } = OutputFormatEnum.Hex;
        /// <summary>
        /// These are display labels for the view, keyed by format.
        /// </summary>
        public Dictionary<OutputFormatEnum, string> OutputFormatDictionary { get; } = new Dictionary<OutputFormatEnum, string>() {
            { OutputFormatEnum.Decimal, "10進" },
            { OutputFormatEnum.Hex, "16進" },
            { OutputFormatEnum.HexDoller, "16進($)" },
            { OutputFormatEnum.Hex0x, "16進(0x)" },
            { OutputFormatEnum.GBMC, "GBMC" }
        };

        /// <summary>
        /// Sets the separator OutputText places between tokens on a line. With None, the tokens are
        /// simply concatenated, and StringToIntList then reads the line one character at a time.
        /// </summary>
        public enum DelimiterEnum
        {
            None,
            Space,
            Comma,
            CommaSpace
        }
        public Dictionary<DelimiterEnum, string> DelimiterDictionary { get; } = new Dictionary<DelimiterEnum, string>() {
            { DelimiterEnum.None, "なし" },
            { DelimiterEnum.Space, "スペース" },
            { DelimiterEnum.Comma, "カンマ" },
            { DelimiterEnum.CommaSpace, "カンマ+スペース" }
        };

        /// <summary>
        /// Init is called before GetPlaybackDeviceList. The settings read here are not applied yet:
        /// RestoreSettings applies them from Window_Loaded once the window exists.
        /// </summary>
        public MainWindowViewModel()
        {
            Core.Init();
            DeviceList = Core.GetPlaybackDeviceList();

            Settings = Settings.ReadSettingsFromFile();
        }

        /// <summary>
        /// Null until the owner assigns it. Handlers that use the list box return early while it is
        /// null.
        /// </summary>
        public MainWindow? Window { get; set; }
        public Settings Settings { get; set; }

        /// <summary>
        /// A device's position in this list is the index passed to Core.SetPlaybackDevice.
        /// </summary>
        public List<string> DeviceList { get; set; }
        public int PlaybackDevice { get; set; }

        /// <summary>
        /// Volume is held by the core, not in this class. Raises change notification so a volume
        /// restored from settings shows in the view.
        /// </summary>
        public float Volume
        {
            get
            {
                return Core.GetVolume();
            }
            set
            {
                Core.SetVolume(value);

                RaisePropertyChanged(nameof(Volume));
            }
        }

        /// <summary>
        /// StartNoteNo, EndNoteNo, StepNotes and TimerSpan all forward to the core and raise no
        /// PropertyChanged, so the view does not see values the core changes.
        /// </summary>
        public int StartNoteNo
        {
            get
            {
                return Core.StartNoteNo;
            }
            set
            {
                Core.StartNoteNo = value;
            }
        }
        public int EndNoteNo
        {
            get
            {
                return Core.EndNoteNo;
            }
            set
            {
                Core.EndNoteNo = value;
            }
        }
        public int StepNotes
        {
            get
            {
                return Core.StepNotes;
            }
            set
            {
                Core.StepNotes = value;
            }
        }
        public int TimerSpan
        {
            get
            {
                return Core.TimerSpan;
            }
            set
            {
                Core.TimerSpan = value;
            }
        }

        /// <summary>
        /// Each of the four envelope setters stores its own field and then resends the whole set.
        /// The core therefore always receives the latest value of every stage.
        /// </summary>
        public float Attack
        {
            get
            {
                return _attack;
            }
            set
            {
                _attack = value;
                Core.SetADSR(_attack, _decay, _sustain, _release);
            }
        }
        public float Decay
        {
            get
            {
                return _decay;
            }
            set
            {
                _decay = value;
                Core.SetADSR(_attack, _decay, _sustain, _release);
            }
        }
        public float Sustain
        {
            get
            {
                return _sustain;
            }
            set
            {
                _sustain = value;
                Core.SetADSR(_attack, _decay, _sustain, _release);
            }
        }
        public float Release
        {
            get
            {
                return _release;
            }
            set
            {
                _release = value;
                Core.SetADSR(_attack, _decay, _sustain, _release);
            }
        }

        /// <summary>
        /// When true and at least one frame is stored, Play sends the stored list instead of the
        /// sliders.
        /// </summary>
        public bool DoWaveModuration { get; set; }
        public bool WaveModurationLoop { get; set; }

        /// <summary>
        /// Kept only here and sent to the core inside Play, so a new rate is heard from the next
        /// Play. It raises PropertyChanged so a rate restored from settings shows in the view.
        /// </summary>
        public int SampleRate
        {
            get
            {
                return _sampleRate;
            }
            set
            {
                _sampleRate = value;

                RaisePropertyChanged(nameof(SampleRate));
            }
        }

        /// <summary>
        /// Defaults to None, the first enum member.
        /// </summary>
        public DelimiterEnum Delimiter { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// All callers here pass nameof explicitly, so the CallerMemberName default is not relied
        /// on.
        /// </summary>
        private void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Maps each of the first WaveFormSize slider values v to v * 2 - 1 and sends them as one
        /// frame. For example, 0 becomes -1, 0.5 becomes 0 and 1 becomes 1. Values above 1 are
        /// clamped to 1. This runs on every slider change, through the handler added in
        /// Window_Loaded, and from Play.
        /// </summary>
        private void ApplyWaveForm()
        {
            List<float[]> Dummy = new List<float[]>();
            List<float> Sample = new List<float>();
            for (var i = 0; i < WaveFormSize; i++)
            {
                var value = (float)SliderCollection[i].Value;
                if (value > 1.0f)
                {
                    value = 1.0f;
                }
                else
                {
                    value = (value * 2.0f) - 1.0f;
                }
                Sample.Add(value);
            }
            Dummy.Add(Sample.ToArray());
            Core.SetWaveForm(Dummy.ToArray(), WaveFormSize, 1, WaveModurationSpeed, WaveModurationLoop);
        }

        /// <summary>
        /// Applies the same mapping as ApplyWaveForm to every stored frame, in list order. The core
        /// gets WaveFormSize as the length argument and the number of stored frames as the frame
        /// count.
        /// </summary>
        private void ApplyWaveFormMulti()
        {
            List<float[]> Dummy = new List<float[]>();
            foreach (List<double> Array in WaveFormCollection)
            {
                List<float> Sample = new List <float>();
                foreach (double value in Array)
                {
                    float resultValue;
                    if (value > 1.0f)
                    {
                        resultValue = 1.0f;
                    }
                    else
                    {
                        resultValue = (float)((value * 2.0f) - 1.0f);
                    }
                    Sample.Add(resultValue);
                }
                Dummy.Add(Sample.ToArray());
            }
            Core.SetWaveForm(Dummy.ToArray(), WaveFormSize, WaveFormCollection.Count, WaveModurationSpeed, WaveModurationLoop);
        }

        /// <summary>
        /// The waveform is sent first and the core is stopped if it is playing. The loop then polls
        /// every 20 ms until the core leaves Stopping, which blocks the calling thread meanwhile.
        /// The sample rate is set only after that wait, and Start runs on a pool thread so this
        /// handler returns without waiting for it.
        /// </summary>
        private void Play(object sender, ExecutedRoutedEventArgs e)
        {
            if (DoWaveModuration && WaveFormCollection.Count > 0)
            {
                ApplyWaveFormMulti();
            }
            else
            {
                ApplyWaveForm();
            }

            if(Core.GetState() == State.Playing)
            {
                Core.Stop();
            }
            while (Core.GetState() == State.Stopping)
            {
                Thread.Sleep(20);
            }

            Core.SetSampleRate(SampleRate);
            Task.Factory.StartNew(() =>
            {
                Core.Start();
            });
        }

        /// <summary>
        /// Stop runs on a pool thread. If Play follows, its wait loop covers a core that is still
        /// in Stopping.
        /// </summary>
        private void Stop(object sender, ExecutedRoutedEventArgs e)
        {
            Task.Factory.StartNew(() =>
            {
                Core.Stop();
            });
        }
        /// <summary>
        /// Rotates the values one place left, and the first value wraps to the end. For example,
        /// with four sliders [a,b,c,d] becomes [b,c,d,a].
        /// </summary>
        private void MoveToLeft(object sender, ExecutedRoutedEventArgs e)
        {
            double valueHolder = SliderCollection[0].Value;
            for(var i = 0; i < WaveFormSize - 1;++i)
            {
                SliderCollection[i].Value = SliderCollection[i + 1].Value;
            }
            SliderCollection[WaveFormSize - 1].Value = valueHolder;
        }
        /// <summary>
        /// This is the inverse of MoveToLeft: [a,b,c,d] becomes [d,a,b,c].
        /// </summary>
        private void MoveToRight(object sender, ExecutedRoutedEventArgs e)
        {
            double valueHolder = SliderCollection[WaveFormSize - 1].Value;
            for(var i = WaveFormSize - 1;i > 0;--i)
            {
                SliderCollection[i].Value = SliderCollection[i - 1].Value;
            }
            SliderCollection[0].Value = valueHolder;
        }
        /// <summary>
        /// Raises every slider by one output level, 1/(BitDepth - 1), and caps it at 1.0. With
        /// BitDepth 16 the step is 1/15, about 0.067.
        /// </summary>
        private void MoveToUpper(object sender, ExecutedRoutedEventArgs e)
        {
            for(var i = 0; i < WaveFormSize;++i)
            {
                var value = SliderCollection[i].Value + (1.0 / (BitDepth - 1));
                if (value > 1.0) value = 1.0;
                SliderCollection[i].Value = value;
            }
        }
        /// <summary>
        /// Lowers every slider by one output level and floors it at 0.0, mirroring MoveToUpper.
        /// </summary>
        private void MoveToLower(object sender, ExecutedRoutedEventArgs e)
        {
            for(var i = 0; i < WaveFormSize; ++i)
            {
                var value = SliderCollection[i].Value - (1.0 / (BitDepth - 1));
                if (value < 0.0) value = 0.0;
                SliderCollection[i].Value = value;
            }
        }
        /// <summary>
        /// Swaps mirrored pairs from both ends inward. With an odd WaveFormSize, the middle slider
        /// stays where it is.
        /// </summary>
        private void ReverseHorizontal(object sender, ExecutedRoutedEventArgs e)
        {
            for(var i = 0;i < WaveFormSize / 2;++i)
            {
                double valueHolder = SliderCollection[i].Value;
                SliderCollection[i].Value = SliderCollection[WaveFormSize - i - 1].Value;
                SliderCollection[WaveFormSize - i - 1].Value = valueHolder;
            }
        }
        /// <summary>
        /// Maps v to 1 - v around 0.5. Because 0.5 plays as 0, this negates every played sample.
        /// </summary>
        private void ReverseVertical(object sender, ExecutedRoutedEventArgs e)
        {
            for (var i = 0; i < WaveFormSize; ++i)
            {
                SliderCollection[i].Value = 1.0 - SliderCollection[i].Value;
            }
        }
        /// <summary>
        /// Reverses only the second half in place. With 32 sliders, i runs from 16 to 23 and j from
        /// 31 down to 24, so the pairs (16,31) through (23,24) are swapped.
        /// </summary>
        private void RightHalfReverseHorizontal(object sender, ExecutedRoutedEventArgs e)
        {
            for (var i = WaveFormSize / 2; i < WaveFormSize* 3 / 4; ++i)
            {
                double valueHolder = SliderCollection[i].Value;
                var j = WaveFormSize - (i - WaveFormSize / 2) - 1;
                SliderCollection[i].Value = SliderCollection[j].Value;
                SliderCollection[j].Value = valueHolder;
            }
        }
        /// <summary>
        /// Applies the v to 1 - v inversion only to indices from WaveFormSize / 2 to the end.
        /// </summary>
        private void RightHalfReverseVertical(object sender, ExecutedRoutedEventArgs e)
        {
            for (var i = WaveFormSize / 2; i < WaveFormSize; ++i)
            {
                SliderCollection[i].Value = 1.0 - SliderCollection[i].Value;
            }
        }
        /// <summary>
        /// Copies the first half over the second half. With 32 sliders, 0..15 go to 16..31. With 5
        /// sliders, 0 and 1 go to 2 and 3, and index 4 is left unchanged.
        /// </summary>
        private void Copy(object sender, ExecutedRoutedEventArgs e)
        {
            for (var i = 0; i < WaveFormSize / 2; ++i)
            {
                SliderCollection[i + (WaveFormSize / 2)].Value = SliderCollection[i].Value;
            }
        }
        /// <summary>
        /// Writes a mirrored copy of the first half into the second half. With 32 sliders, 0 goes
        /// to 31, 1 to 30, and so on down to 15 going to 16.
        /// </summary>
        private void ReverseCopy(object sender, ExecutedRoutedEventArgs e)
        {
            for (var i = 0; i < WaveFormSize / 2; ++i)
            {
                SliderCollection[WaveFormSize - i - 1].Value = SliderCollection[i].Value;
            }
        }
        /// <summary>
        /// Every slider goes to 0, which plays as -1, not as silence at 0.
        /// </summary>
        private void Reset(object sender, ExecutedRoutedEventArgs e)
        {
            for (var i = 0; i < WaveFormSize; ++i)
            {
                SliderCollection[i].Value = 0.0;
            }
        }
        /// <summary>
        /// The parameter is the number of cycles across the table, and it defaults to 1 when the
        /// parameter is not a string. double.Parse throws on text that is not a number. (sin + 1) /
        /// 2 keeps values within 0 to 1. With 32 sliders and 1 cycle, i = 0 gives 0.5 and i = 8
        /// gives 1.0.
        /// </summary>
        private void GenerateSine(object sender, ExecutedRoutedEventArgs e)
        {
            var frequency = double.Parse(e.Parameter as string ?? "1");
            for (var i = 0; i < WaveFormSize; ++i)
            {
                SliderCollection[i].Value = (Math.Sin(2.0 * Math.PI * frequency * i / WaveFormSize) + 1.0) / 2.0;
            }
        }
        private void GenerateSaw(object sender, ExecutedRoutedEventArgs e)
        {
           // The ramp i * f / (WaveFormSize - 1) wraps by subtracting 1 while it is above 1, so
           // exactly 1.0 stays. With 32 sliders and f = 1, it climbs from 0 to 1.0 at i = 31. With
           // f = 2, i = 16 gives 32/31, which wraps to about 0.032.
           var frequency = double.Parse(e.Parameter as string ?? "1");
            for (var i = 0; i < WaveFormSize; ++i)
            {
                var valueHolder = i * frequency / (WaveFormSize - 1);
                while (valueHolder > 1.0)
                {
                    valueHolder -= 1.0;
                }
                SliderCollection[i].Value = valueHolder;
            }
        }
        private void GenerateTriangle(object sender, ExecutedRoutedEventArgs e)
        {
            // The step is f * 2 / (WaveFormSize - 1). When a step overshoots 1 or goes below 0,
            // the direction flips and the overshoot is undone. With 32 sliders and f = 1, the step
            // is 2/31. The values climb to 30/31 at i = 15, i = 16 repeats 30/31, and they fall
            // back to 0 at i = 31.
            var frequency = double.Parse(e.Parameter as string ?? "1") * 2.0 / (WaveFormSize - 1);
            var valueHolder = 0.0;
            for (var i = 0; i < WaveFormSize; ++i)
            {
                SliderCollection[i].Value = valueHolder;
                valueHolder += frequency;
                if (valueHolder > 1.0)
                {
                    frequency = -frequency;
                    valueHolder += frequency;
                }
                else if (valueHolder < 0.0)
                {
                    frequency = -frequency;
                    valueHolder += frequency;
                }
            }

        }
        private void GeneratePulse(object sender, ExecutedRoutedEventArgs e)
        {
            // The parameter is a divisor, default 2: sliders with i < WaveFormSize / f are set
            // high. With 32 sliders, f = 2 sets 16 high and f = 4 sets 8 high.
            var frequency = double.Parse(e.Parameter as string ?? "2");
            for (var i = 0; i < WaveFormSize; ++i)
            {
                if (WaveFormSize / frequency > i)
                {
                    SliderCollection[i].Value = 1.0;
                }
                else
                {
                    SliderCollection[i].Value = 0.0;
                }
            }
        }
        /// <summary>
        /// Appends a copy of the current slider values, so later slider edits do not change the
        /// stored frame.
        /// </summary>
        private void AddWaveFormCollection(object sender, ExecutedRoutedEventArgs e)
        {
            List<double> DummyArray = new List<double>();
            for (var i = 0; i < WaveFormSize; ++i)
            {
                DummyArray.Add(SliderCollection[i].Value);
            }
            WaveFormCollection.Add(DummyArray);
        }
        private void RemoveWaveFormCollection(object sender, ExecutedRoutedEventArgs e)
        {
            if (Window == null)
            {
                return;
            }
            // After the removal, the same index is selected again, which selects the entry that
            // moved up into that slot.
            var index = Window.WaveFormListBox.SelectedIndex;
            if (index != -1)
            {
                WaveFormCollection.RemoveAt(index);
                Window.WaveFormListBox.SelectedIndex = index;
            }
        }
        /// <summary>
        /// Replaces the selected stored frame with a copy of the sliders. The new list is inserted
        /// at index, which pushes the old entry to index + 1, where it is then removed.
        /// </summary>
        private void UpdateWaveForm(object sender, ExecutedRoutedEventArgs e)
        {
            if (Window == null)
            {
                return;
            }
            List<double> DummyArray = new List<double>();
            for (var i = 0; i < WaveFormSize; ++i)
            {
                DummyArray.Add(SliderCollection[i].Value);
            }
            var index = Window.WaveFormListBox.SelectedIndex;
            if (index != -1)
            {
                WaveFormCollection.Insert(index, DummyArray);
                WaveFormCollection.RemoveAt(index + 1);
            }
        }
        /// <summary>
        /// Needs at least two frames, and Window for the refresh at the end.
        /// </summary>
        private void Interpolation(object sender, ExecutedRoutedEventArgs e)
        {
            if (Window == null || WaveFormCollection.Count < 2)
            {
                return;
            }
            // Every stored frame is padded in place with zeros to the longest length. This edit
            // inside the entries changes them permanently and raises no notification, hence the
            // Refresh at the end.
            var maxSize = WaveFormCollection.Max(x => x.Count);
            List<List<List<double>>> DummyArray = new List<List<List<double>>>();
            foreach (List<double> innerList in WaveFormCollection)
            {
                var padding = maxSize - innerList.Count;
                for (var i = 0; i < padding; ++i)
                {
                    innerList.Add(0.0);
                }
            }

            // For each adjacent pair a and b, frame k of N is a + (b - a) * (k + 1) / (N + 1),
            // taken per sample. With N = 3, a = 0 and b = 1, this gives 0.25, 0.5 and 0.75. With N
            // = 1, it gives the midpoint.
            for (var i = 0; i < WaveFormCollection.Count - 1; ++i)
            {
                List<double> innerList1 = WaveFormCollection[i];
                List<double> innerList2 = WaveFormCollection[i + 1];
                List<List<double>> DummyList = new List<List<double>>();
                for (var j = 0; j < InterpolationNum; ++j)
                {
                    DummyList.Add(new List<double>());
                }
                for (var j = 0; j < maxSize; ++j)
                {
                    var value = (innerList2[j] - innerList1[j]) / (InterpolationNum + 1.0);
                    for (var k = 0; k < InterpolationNum; ++k)
                    {
                        DummyList[k].Add((innerList1[j]) + (value * (k + 1.0)));
                    }
                }
                DummyArray.Add(DummyList);
            }

            // Pairs are inserted from the last one backward, so the positions of earlier frames
            // are not yet shifted when their turn comes. Within a pair, the frames go in reverse
            // at i + 1, which leaves them in order. For example, 3 frames with N = 1 become 5.
            for (var i = DummyArray.Count - 1; i >= 0; --i)
            {
                for(var j = DummyArray[i].Count - 1; j >= 0; --j)
                {
                    WaveFormCollection.Insert(i + 1, DummyArray[i][j]);
                }
            }

            Window.WaveFormListBox.Items.Refresh();
        }
        /// <summary>
        /// Exports the stored frames, one line each, or the current sliders as one line when none
        /// are stored. Each value becomes level = Math.Round(v * (BitDepth - 1)), which rounds
        /// halves to even: with BitDepth 16, v = 0.5 gives 7.5, which becomes 8. Lines end with
        /// Environment.NewLine, which InputText splits on.
        /// </summary>
        private string OutputText()
        {
            System.Text.StringBuilder OutputStringBuilder = new System.Text.StringBuilder();
            List<List<double>> DummyList = new List<List<double>>();
            if (WaveFormCollection.Count > 0)
            {
                DummyList = WaveFormCollection.ToList();
            }
            else
            {
                DummyList.Add(new List<double>());
                for (var i = 0; i < WaveFormSize; ++i)
                {
                    var value = SliderCollection[i].Value;
                    DummyList[0].Add(value);
                }
            }

            foreach(List<double> innerList in DummyList)
            {
                List<string> DummyArray = new List<string>();
                // GBMC packs two samples into one "$" token, one hex digit each. An entry of odd
                // length, which a multi-line import can store, ends in a one-digit token, which
                // StringToIntList reads back as one sample.
                if (OutputFormat == OutputFormatEnum.GBMC)
                {
                    for (var i = 0; i < innerList.Count; i += 2)
                    {
                        // With BitDepth 16, levels 15 and 0 give the token "$f0".
                        var value1 = (int)Math.Round(innerList[i] * (BitDepth - 1));
                        var value2 = i + 1 < innerList.Count ? ((int)Math.Round(innerList[i + 1] * (BitDepth - 1))).ToString("x") : "";
                        DummyArray.Add("$" + value1.ToString("x") + value2);
                    }
                }
                else
                {
                    foreach (double value in innerList)
                    {
                        string resultStr;
                        var level = (int)Math.Round(value * (BitDepth - 1));
                        // Up to 16 levels, no padding is used, so hex levels are one digit. With
                        // more levels, "d2" and "x2" pad to at least two digits: for example,
                        // level 5 becomes "05".
                        if (BitDepth <= 16)
                        {
                            switch (OutputFormat)
                            {
                                case OutputFormatEnum.Decimal:
                                    resultStr = level.ToString("d");
                                    break;
                                case OutputFormatEnum.HexDoller:
                                    resultStr = "$" + level.ToString("x");
                                    break;
                                case OutputFormatEnum.Hex0x:
                                    resultStr = "0x" + level.ToString("x");
                                    break;
                                // Covers Hex. GBMC never reaches here, because it takes the branch
                                // above.
                                default:
                                    resultStr = level.ToString("x");
                                    break;
                            }
                        }
                        else
                        {
                            switch (OutputFormat)
                            {
                                case OutputFormatEnum.Decimal:
                                    resultStr = level.ToString("d2");
                                    break;
                                case OutputFormatEnum.HexDoller:
                                    resultStr = "$" + level.ToString("x2");
                                    break;
                                case OutputFormatEnum.Hex0x:
                                    resultStr = "0x" + level.ToString("x2");
                                    break;
                                default:
                                    resultStr = level.ToString("x2");
                                    break;
                            }
                        }
                        DummyArray.Add(resultStr);
                    }
                }
                // The separator is applied to GBMC tokens as well. The default case is reached
                // only by values outside the enum.
                string lineStr;
                switch (Delimiter)
                {
                    case DelimiterEnum.None:
                        lineStr = string.Join("", DummyArray);
                        break;
                    case DelimiterEnum.Space:
                        lineStr = string.Join(" ", DummyArray);
                        break;
                    case DelimiterEnum.Comma:
                        lineStr = string.Join(",", DummyArray);
                        break;
                    case DelimiterEnum.CommaSpace:
                        lineStr = string.Join(", ", DummyArray);
                        break;
                    default:
                        lineStr = string.Join(",", DummyArray);
                        break;
                }
                OutputStringBuilder.AppendLine(lineStr);
            }

            return OutputStringBuilder.ToString();
        }

        private void OutputClipBoard(object sender, ExecutedRoutedEventArgs e)
        {
            Clipboard.SetText(OutputText());
        }

        /// <summary>
        /// Chooses how to split a line. If the line contains a comma, spaces are stripped and the
        /// line is split on commas. Otherwise, if it contains a space, it is split on spaces.
        /// Otherwise each character becomes its own token. Tokens that fail to parse, such as the
        /// empty one after a trailing comma, are dropped.
        /// </summary>
        private List<int> StringToIntList(string input)
        {
            string[] DummyStrings;
            if (input.Contains(','))
            {
                input = input.Replace(" ", "");
                DummyStrings = input.Split(',');
            }
            else if(input.Contains(' '))
            {
                DummyStrings = input.Split(' ');
            }
            else
            {
                DummyStrings = input.ToCharArray().Select(c => new string(new[] { c })).ToArray();
            }
            // Only the per-character split can give zero tokens, and only for an empty string.
            if(DummyStrings.Length < 1)
            {
                return new List<int>();
            }

            List<int> DummyArray = new List<int>();
            foreach (var inputStr in DummyStrings)
            {
                if (inputStr.StartsWith('$'))
                {
                    // With 16 or fewer levels, every hex digit after "$" is its own value, so GBMC
                    // "$f0" gives 15 and 0. With more levels, the rest of the token is read as one
                    // hex number. A bare "$" leaves an empty string, which fails to parse and is
                    // dropped.
                    if (inputStr.Length >= 2 && BitDepth <= 16)
                    {
                        foreach (var c in inputStr.Remove(0, 1))
                        {
                            if (int.TryParse(c.ToString(), System.Globalization.NumberStyles.HexNumber, null, out var value))
                            {
                                DummyArray.Add(value);
                            }
                        }
                    }
                    else
                    {
                        if (int.TryParse(inputStr.Remove(0, 1), System.Globalization.NumberStyles.HexNumber, null, out var value))
                        {
                            DummyArray.Add(value);
                        }
                    }
                }
                else if (inputStr.StartsWith("0x"))
                {
                    if (int.TryParse(inputStr.Remove(0, 2), System.Globalization.NumberStyles.HexNumber, null, out var value))
                    {
                        DummyArray.Add(value);
                    }
                }
                else
                {
                    // Tokens without a prefix are read as decimal integers.
                    if (int.TryParse(inputStr, out var value))
                    {
                        DummyArray.Add(value);
                    }
                }
            }
            return DummyArray;
        }

        /// <summary>
        /// Splits only on Environment.NewLine, so text whose lines end in a different line break
        /// stays one line. Blank lines are dropped. One line fills sliders 0 upward with level /
        /// (BitDepth - 1): with BitDepth 16, "$f" gives 1.0 and "8" gives about 0.533. Later
        /// sliders keep their values, and enough sliders must exist for every value read.
        /// </summary>
        private void InputText(string input)
        {
            input = input.Trim();
            List<string> lines;
            if(input.Contains(Environment.NewLine))
            {
                lines = input.Split(Environment.NewLine).ToList();
            }
            else
            {
                lines = new List<string> { input };
            }

            lines.RemoveAll(line => line.Length == 0);
            if(lines.Count == 0)
            {
                return;
            }

            if(lines.Count == 1)
            {
                var intList = StringToIntList(lines[0]);
                for (var s = 0; s < Math.Min(intList.Count, 64); ++s)
                {
                    SliderCollection[s].Value = (double)intList[s] / (BitDepth - 1);
                }
            }
            else
            {
                // With two or more lines, each line is appended as a new frame after the existing
                // ones. Nothing is cleared, and each frame is capped at 64 values.
                foreach(string line in lines)
                {
                    var intList = StringToIntList(line);
                    List<double> valueList = new List<double>();
                    for (var s = 0; s < Math.Min(intList.Count, 64); ++s)
                    {
                        valueList.Add((double)intList[s] / (BitDepth - 1));
                    }
                    WaveFormCollection.Add(valueList);
                }
            }
        }

        private void InputClipBoard(object sender, ExecutedRoutedEventArgs e)
        {
            // Does nothing when the clipboard holds no text.
            IDataObject iData = Clipboard.GetDataObject();
            if (iData.GetDataPresent(DataFormats.Text))
            {
                string input = (string)iData.GetData(DataFormats.Text);
                InputText(input);
            }
        }

        private void PlaybackDeviceSelect(object sender, ExecutedRoutedEventArgs e)
        {
            // The parameter is a device name, matched exactly against DeviceList. The first match
            // wins, and with no match the selection does not change.
            var devName = (string)e.Parameter;
            for(var i = 0;i < DeviceList.Count; i++)
            {
                if(devName == DeviceList[i])
                {
                    PlaybackDevice = i;
                    Core.SetPlaybackDevice(PlaybackDevice);
                    RaisePropertyChanged(nameof(PlaybackDevice));
                    break;
                }
            }
        }

        /// <summary>
        /// Must be called with the window for any command above to reach its handler. Every binding
        /// reports that it can always execute.
        /// </summary>
        public void InitCommandBindings(MainWindow w)
        {
            w.CommandBindings.Add(new CommandBinding(PlayCommand,
                    Play,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(StopCommand,
                    Stop,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(MoveToLeftCommand,
                    MoveToLeft,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(MoveToRightCommand,
                    MoveToRight,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(MoveToUpperCommand,
                    MoveToUpper,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(MoveToLowerCommand,
                    MoveToLower,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(ReverseHorizontalCommand,
                    ReverseHorizontal,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(ReverseVerticalCommand,
                    ReverseVertical,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(RightHalfReverseHorizontalCommand,
                    RightHalfReverseHorizontal,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(RightHalfReverseVerticalCommand,
                    RightHalfReverseVertical,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(CopyCommand,
                    Copy,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(ReverseCopyCommand,
                    ReverseCopy,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(ResetCommand,
                    Reset,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(GenerateSineCommand,
                    GenerateSine,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(GenerateSawCommand,
                    GenerateSaw,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(GenerateTriangleCommand,
                    GenerateTriangle,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(GeneratePulseCommand,
                    GeneratePulse,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(AddWaveFormCollectionCommand,
                    AddWaveFormCollection,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(RemoveWaveFormCollectionCommand,
                    RemoveWaveFormCollection,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(UpdateWaveFormCommand,
                    UpdateWaveForm,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(InterpolationCommand,
                    Interpolation,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(OutputClipboardCommand,
                    OutputClipBoard,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(InputClipboardCommand,
                    InputClipBoard,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            w.CommandBindings.Add(new CommandBinding(PlaybackDeviceSelectCommand,
                    PlaybackDeviceSelect,
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
            // The standard Close command is routed to closing the window, which raises
            // Window_Closing.
            w.CommandBindings.Add(new CommandBinding(ApplicationCommands.Close,
                    delegate (object s, ExecutedRoutedEventArgs e)
                    {
                        w.Close();
                    }, 
                    delegate (object s, CanExecuteRoutedEventArgs e)
                    {
                        e.CanExecute = true; // このハンドラに対応する機能は常に実行可能
                    }));
        }

        /// <summary>
        /// Only copies values into Settings. Window_Closing writes them to the file. Width and
        /// height come from ActualWidth and ActualHeight, the size as laid out.
        /// </summary>
        public void SaveSettings()
        {
            if (Window != null)
            {
                Settings.WindowTop = Window.Top;
                Settings.WindowLeft = Window.Left;
                Settings.WindowWidth = Window.ActualWidth;
                Settings.WindowHeight = Window.ActualHeight;
                Settings.AlwaysOnTop = Window.Topmost;

                Settings.Volume = Volume;
                Settings.DeviceIndex = PlaybackDevice;
                // The name is saved next to the index so a later restore can check that the index
                // still points to the same device.
                // The list is empty when no output device was found at the start, e.g. the only
                // one was unplugged since the last run.
                Settings.DeviceName = PlaybackDevice < DeviceList.Count ? DeviceList[PlaybackDevice] : "";

                Settings.SampleRate = SampleRate;

                Settings.SettingsExpanderExpanded = Window.SettingsExpander.IsExpanded;
                Settings.PreviewExpanderExpanded = Window.PreviewExpander.IsExpanded;
                Settings.EditExpanderExpanded = Window.EditExpander.IsExpanded;
                Settings.IOExpanderExpanded = Window.IOExpander.IsExpanded;
            }
        }

        public void RestoreSettings()
        {
            if (Window != null)
            {
                Window.Top = Settings.WindowTop;
                Window.Left = Settings.WindowLeft;
                Window.Width = Settings.WindowWidth;
                Window.Height = Settings.WindowHeight;
                Window.Topmost = Settings.AlwaysOnTop;
                // Volume and SampleRate go through their properties, so the core is updated and
                // the view is notified.
                Volume = Settings.Volume;
                SampleRate = Settings.SampleRate;

                Window.SettingsExpander.IsExpanded = Settings.SettingsExpanderExpanded;
                Window.PreviewExpander.IsExpanded = Settings.PreviewExpanderExpanded;
                Window.EditExpander.IsExpanded = Settings.EditExpanderExpanded;
                Window.IOExpander.IsExpanded = Settings.IOExpanderExpanded;

                // The index is sent to the core as PlaybackDeviceSelect does, and only while that
                // position still exists: the saved device may have been unplugged.
                if (Settings.DeviceIndex < DeviceList.Count && Settings.DeviceName == DeviceList[Settings.DeviceIndex])
                {
                    PlaybackDevice = Settings.DeviceIndex;
                    Core.SetPlaybackDevice(PlaybackDevice);
                    RaisePropertyChanged(nameof(PlaybackDevice));
                }
            }
        }

        /// <summary>
        /// SliderCollection becomes the window's list itself, so the handlers edit the window's
        /// sliders. From then on, every slider change sends the sliders to the core as one frame
        /// through ApplyWaveForm. Settings are applied only if Settings reports they were read
        /// back.
        /// </summary>
        internal void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Window != null)
            {
                SliderCollection = Window.SArray.SliderCollection;
                Window.SArray.Init();
                Window.SArray.ValueChanged += new System.EventHandler(
                    (s, c) =>
                    {
                        ApplyWaveForm();
                    });

                if (Settings.IsRestored)
                {
                    RestoreSettings();
                }
            }
        }

        /// <summary>
        /// Unlike the Stop command, this stops the core on the calling thread. Settings are
        /// gathered first and then written, in that order.
        /// </summary>
        internal void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (Core.GetState() == State.Playing)
            {
                Core.Stop();
            }

            SaveSettings();
            Settings.WriteSettingsToFile(Settings);
        }

        /// <summary>
        /// Clicking an unselected entry loads it into the sliders. Clicking the selected one does
        /// nothing, so slider edits are not overwritten. An imported entry may be shorter than
        /// WaveFormSize; sliders beyond its length keep their values, as in InputText.
        /// </summary>
        public void ListBoxPreviewMouseDownToSelectHandler(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem? item = sender as ListBoxItem;
            if(item == null || item.IsSelected)
            {
                return;
            }
            // The item's DataContext is its stored frame from WaveFormCollection. The values are
            // copied into the sliders, not linked to them.
            List<double> WaveFormData = (List<double>)item.DataContext;
            for (var i = 0; i < Math.Min(WaveFormSize, WaveFormData.Count); ++i)
            {
                SliderCollection[i].Value = WaveFormData[i];
            }
        }
    };
}
