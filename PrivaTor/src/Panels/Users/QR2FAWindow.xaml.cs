/*
 * Window that shows a user's authenticator setup as a QR code and as a text key. The constructor
 * gives the user a token if none exists. SetBarcodeText builds an otpauth TOTP link from the
 * Base32 token and the company name. Reset replaces the token after confirmation and redraws the
 * code, and it is enabled only for users allowed to edit User records.
 */
using Syncfusion.UI.Xaml.Barcode.Helper;
using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.Wpf;
using System;
using OtpNet;
using System.Windows;
using System.Linq;

namespace PrivaTor.Panels.Users
{

    /// <summary>
    /// Interaction logic for QR2FAWindow.xaml
    /// </summary>
    public partial class QR2FAWindow : ThemableWindow
    {
        User User;

        public QR2FAWindow(User user)
        {
            User = user;

            if(user.AuthenticatorToken == null)
                user.AuthenticatorToken = User.GenerateAuthenticationToken();

            InitializeComponent();
            Barcode.QuietZone.All = 0;
            SetBarcodeText(user.UserID, user.AuthenticatorToken);
            Reset.IsEnabled = Security.CanEdit<User>();
        }

        public void SetBarcodeText(string userID, byte[] key)
        {
            // Padding is trimmed, so the key shown for manual entry and the secret in the link are
            // the same unpadded Base32 text.
            string setupKeyRaw = Base32Encoding.ToString(key).Trim('=');
            
            var info = new Client<CompanyInformation>().Load().FirstOrDefault();
            
            // With no company record, a blank CompanyInformation is used so the issuer part of the
            // link can still be built.
            if (info == null)
                info = new CompanyInformation();

            SetupKey.Text = setupKeyRaw;
            Barcode.Text = $"otpauth://totp/PRS-{Uri.EscapeDataString(userID)}?secret={setupKeyRaw}&issuer=PRS%20-%20{Uri.EscapeDataString(info.CompanyName)}";
            
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Doing this will invalidate the authentication of this user, preventing them from being able to log in until they have rescanned this code. Do you wish to proceed?",
                "Continue?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                User.AuthenticatorToken = User.GenerateAuthenticationToken();
                SetBarcodeText(User.UserID, User.AuthenticatorToken);
            }
        }
    }
}
