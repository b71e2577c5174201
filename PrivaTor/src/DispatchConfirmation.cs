/*
 * Shows a status message on a coloured background, plays the given sound when the window loads,
 * and closes itself after 1.5 seconds.
 */
using System.Media;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls;
using ObmeLor.Wpf;
using ObmeLor.WPF;

namespace PrivaTor
{
    public partial class DispatchConfirmation: ThemableWindow
    {
        private readonly Stream _Sound;
        private DispatcherTimer _Timer;

        public DispatchConfirmation(string status, Color color, Stream sound)
        {
            InitializeComponent();
            Background = new SolidColorBrush(color);
            Status.Text = status;
            _Sound = sound;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            new SoundPlayer(_Sound).Play();
            _Timer = new DispatcherTimer();
            _Timer.Tick += Timer_Tick;
            // Sets an interval of 1500 milliseconds.
            _Timer.Interval = new System.TimeSpan(0,0,0,0,1500);
            _Timer.IsEnabled = true;
        }

        private void Timer_Tick(object? sender, System.EventArgs e)
        {
            // Disabling the timer first makes it fire only once.
            _Timer.IsEnabled = false;
            Close();
        }
    }
}
