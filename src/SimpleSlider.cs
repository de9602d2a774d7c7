using System.Windows.Controls;

namespace JalriVex
{
    /// <summary>
    /// One sample of the waveform: a vertical slider from 0.0 to 1.0. A click moves it straight to
    /// the point, so a waveform can be drawn slider by slider.
    /// </summary>
    public class SimpleSlider : Slider
    {
        public SimpleSlider()
        {
            Orientation = Orientation.Vertical;
            Minimum = 0.0;
            Maximum = 1.0;
            IsMoveToPointEnabled = true;
        }
    }
}
