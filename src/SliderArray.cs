using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace JalriVex
{
    /// <summary>
    /// The row of sliders the waveform is drawn on. It always holds 64, the most that InputText
    /// writes, and shows the first WaveFormSize of them.
    /// </summary>
    public class SliderArray : UniformGrid
    {
        public static readonly DependencyProperty WaveFormSizeProperty = DependencyProperty.Register(
            nameof(WaveFormSize), typeof(int), typeof(SliderArray),
            new PropertyMetadata(32, (d, e) => ((SliderArray)d).ShowSliders()));

        public int WaveFormSize
        {
            get
            {
                return (int)GetValue(WaveFormSizeProperty);
            }
            set
            {
                SetValue(WaveFormSizeProperty, value);
            }
        }

        /// <summary>
        /// Exists before Init, because the view model takes the list first and then calls Init.
        /// </summary>
        public List<SimpleSlider> SliderCollection { get; } = new List<SimpleSlider>();

        public event EventHandler? ValueChanged;

        public void Init()
        {
            for (var i = 0; i < 64; ++i)
            {
                var slider = new SimpleSlider();
                slider.ValueChanged += (s, e) => ValueChanged?.Invoke(this, EventArgs.Empty);
                SliderCollection.Add(slider);
                Children.Add(slider);
            }
            ShowSliders();
        }

        /// <summary>
        /// Collapsed sliders take no cell, so the shown ones fill the row.
        /// </summary>
        private void ShowSliders()
        {
            for (var i = 0; i < SliderCollection.Count; ++i)
            {
                SliderCollection[i].Visibility = i < WaveFormSize ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
