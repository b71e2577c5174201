/*
 * A modal login dialog that sets DialogResult to true only when ClientFactory validation returns
 * Valid. When the database settings select PIN login, the user field is hidden and the password
 * box holds the PIN, which is validated alone. Pressing Enter in the password box runs the same
 * path as the OK button.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Input;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Wpf;
using ObmeLor.WPF;

// ReSharper disable InconsistentNaming

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for PinLogin.xaml: the login dialog. A profile that signs in by PIN
    /// asks for the PIN alone.
    /// </summary>
    public partial class PinLogin : ThemableWindow
    {
        /// <summary>
        /// Set once in the second constructor, so a dialog made with the parameterless constructor
        /// always uses user name and password.
        /// </summary>
        private readonly bool _pin;

        public PinLogin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The status is that of the attempt before this dialog; the dialog starts empty whatever
        /// it was.
        /// </summary>
        public PinLogin(string version, ValidationStatus status) : this()
        {
            Title = $"Login (Release {version})";
            // If DatabaseSettings is null, PIN mode is off.
            _pin = App.DatabaseSettings?.LoginType == LoginType.Pin;
            if (_pin)
            {
                labelUser.Visibility = Visibility.Collapsed;
                editUser.Visibility = Visibility.Collapsed;
                labelPassword.Content = "PIN";
            }
        }

        /// <summary>
        /// UserID and Password let the caller prefill the fields or read them back after the dialog
        /// closes.
        /// </summary>
        public string UserID
        {
            set => editUser.Text = value;
            get => editUser.Text;
        }

        public string Password
        {
            set => editPassword.Password = value;
            get => editPassword.Password;
        }

        private void editUser_TextChanged(object sender, RoutedEventArgs e)
        {

        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // The progress window is closed on both the normal path and the exception path, before
            // the dialog closes or a message box appears.
            Progress.Show("Logging In");
            try
            {
                var validation = _pin
                    ? ClientFactory.Validate(editPassword.Password)
                    : ClientFactory.Validate(editUser.Text, editPassword.Password);
                Progress.Close();
                // Any status other than Valid leaves the dialog open with its fields unchanged,
                // and no message is shown.
                if (validation == ValidationStatus.Valid)
                {
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                Progress.Close();
                MessageBox.Show(ex.Message);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void EditPassword_KeyUp(object sender, KeyEventArgs e)
        {
            // Every key is marked handled. Key.Return and Key.Enter are the same WPF enum value,
            // so one test would be enough.
            e.Handled = true;
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                // Invoking through the automation peer raises btnOK's Click, so btnOK_Click runs
                // exactly as if the button had been clicked.
                var buttonInvoker = new ButtonAutomationPeer(btnOK).GetPattern(PatternInterface.Invoke) as IInvokeProvider;
                buttonInvoker.Invoke();
            }
        }
    }
}
