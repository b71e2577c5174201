/*
 * Asks how many stickers to generate and accepts only a count from zero up to the limit in the
 * loaded WebStickerSettings. Settings are loaded once when the window is built, and OK reads them
 * on every click.
 */
using System.Windows;
using ObmeLor.Configuration;
using PRSClasses;


namespace PrivaTor.Forms
{
    /// <summary>
    /// Interaction logic for GenerateStickers.xaml
    /// </summary>
    public partial class GenerateStickers : ObmeLor.Wpf.ThemableWindow
    {
        private WebStickerSettings _settings { get; set; }

        public GenerateStickers()
        {
            InitializeComponent();
            _settings = new UserConfiguration<WebStickerSettings>("").Load(true);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (NumberOfStickers.Value < 0)
            {
                MessageBox.Show("Number of Stickers cannot be negative!");
                return;
            }
            // The limit is inclusive: with MaximumGenerate 100, a value of 100 passes and 101 is
            // rejected.
            if (NumberOfStickers.Value > _settings.MaximumGenerate)
            {
                MessageBox.Show($"Cannot generate more than {_settings.MaximumGenerate} stickers at a time!");
                return;
            }
            // Only reached after both range checks pass, so a true result always carries an
            // in-range count.
            DialogResult = true;

            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
