/*
 * Offers three choices after a failed connection and records the chosen one in Result for the
 * caller to read once the window has closed. Each button sets Result and then closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrivaTor.Forms
{
    public enum ConnectionFailedWindowResult
    {
        Quit,
        OpenDatabaseConfiguration,
        RetryConnection
    }
    
    /// <summary>
    /// Interaction logic for ConnectionFailed.xaml
    /// </summary>
    public partial class ConnectionFailed : Window
    {
        /// <summary>
        /// Defaults to Quit, so closing the window any way other than the three buttons reads as
        /// Quit.
        /// </summary>
        public ConnectionFailedWindowResult Result { get; set; } = ConnectionFailedWindowResult.Quit;

        public ConnectionFailed()
        {
            InitializeComponent();
        }
        
        private void ConfigurationButton_Click(object sender, RoutedEventArgs e)
        {
            Result = ConnectionFailedWindowResult.OpenDatabaseConfiguration;
            Close();
        }
        
        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            Result = ConnectionFailedWindowResult.RetryConnection;
            Close();
        }
        
        private void QuitButton_Click(object sender, RoutedEventArgs e)
        {
            Result = ConnectionFailedWindowResult.Quit;
            Close();
        }
        
    }
}
