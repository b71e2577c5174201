/*
 * Hosts a WPF Slider inside a ContentControl and exposes it through the WinForms TrackBar members.
 * Each numeric property converts between the slider's double values and int. The slider's value
 * changes and left-button releases are raised as this control's ValueChanged and MouseUp.
 */
using FastReport.Utils;
using WPF = System.Windows;
using WinControls = System.Windows.Controls;

namespace System.Windows.Forms
{
    /// <summary>
    /// TrackBar
    /// </summary>
    public class TrackBar : Control, ComponentModel.ISupportInitialize
    {
        private WinControls.Slider slider;
        protected WinControls.ContentControl control { get; }

        public int Maximum { get => (int)slider.Maximum; set => slider.Maximum = value; }

        public int Minimum { get => (int)slider.Minimum; set => slider.Minimum = value; }

        /// <summary>
        /// The int cast drops the fraction, so a slider value of 4.7 reads as 4.
        /// </summary>
        public int Value { get => (int)slider.Value; set => slider.Value = value; }

        public int TickFrequency { get => (int)slider.TickFrequency; set => slider.TickFrequency = value; }

        public TickStyle TickStyle { get => slider.TickPlacement; set => slider.TickPlacement = value; }

        public Orientation Orientation { get => slider.Orientation; set => slider.Orientation = value; }

        public event EventHandler ValueChanged;
        protected virtual void OnValueChanged(EventArgs e)
        {
            ValueChanged?.Invoke(this, e);
        }

        /// <inheritdoc/>
        public void BeginInit() { }


        /// <inheritdoc/>
        public void EndInit() { }

        public TrackBar()
        {
            slider = new WinControls.Slider();
            slider.HorizontalAlignment = WPF.HorizontalAlignment.Stretch;
            slider.VerticalAlignment = VerticalAlignment.Stretch;
            control = new WinControls.ContentControl();
            control.Content = slider;
            // Leaves 8 units on each side of the slider inside its host.
            slider.Margin = new Thickness(8, 0, 8, 0);
            SetControl(control);
            TickStyle = TickStyle.BottomRight;
            slider.ValueChanged += (sender, e) => OnValueChanged(e);
            // The preview event tunnels down before the slider's parts handle the release, so this
            // handler sees it even when the bubbling event is marked handled.
            slider.PreviewMouseLeftButtonUp += (sender, e) => OnMouseUp(Helper.GetMouseEventArgs(slider, e));
        }
    }
}
