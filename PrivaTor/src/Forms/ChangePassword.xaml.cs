/*
 * Collects and validates a new password for the user whose Guid is passed to the constructor, then
 * hands it back through Password with DialogResult true. ChangePassword_Click runs its checks in a
 * fixed order: the new password is not blank, the confirmation matches, the current password
 * matches a stored User row, and the new one differs from the current one. The first failing check
 * shows a message and returns, so later checks never run. The form itself only exposes the value,
 * and ChangeUserPassword only assigns it to a User passed in.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace PrivaTor.Forms
{
    public partial class ChangePassword: ObmeLor.Wpf.ThemableWindow
    {
        /// <summary>
        /// Set once in the constructor and used only as the ID filter when verifying the current
        /// password.
        /// </summary>
        private Guid UserGuid { get; set; }
        
        public string Password { get; set; }

        public ChangePassword(Guid userGuid)
        {
            InitializeComponent();
            UserGuid = userGuid;
        }

        private void SetError(string message)
        {
            Error.Content = message;
        }

        public static void ChangeUserPassword(User user, string password)
        {
            user.Password = password;
        }

        private void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            var newPassword = NewPassword.Password;
            if (string.IsNullOrWhiteSpace(newPassword))
            {
                MessageBox.Show("Please enter a new password.");
                return;
            }

            if (newPassword != ConfirmPassword.Password)
            {
                MessageBox.Show("The confirmed password does not match the new password!");
                // Both boxes are cleared so the user has to retype the pair rather than fix just
                // one.
                NewPassword.Clear();
                ConfirmPassword.Clear();
                return;
            }
            
            // Asks only for the ID column of a User whose ID and stored password both match the
            // typed current password, so an empty result means the current password is wrong.
            if (new Client<User>().Query(
                    Filter<User>.Where(x => x.ID).IsEqualTo(UserGuid)
                        .And(x => x.Password).IsEqualTo(CurrentPassword.Password),
                    Columns.None<User>().Add(x => x.ID)
                ).Rows.FirstOrDefault() == null)
            {
                MessageBox.Show("The current password is incorrect!");
                CurrentPassword.Clear();
                return;
            }

            // This runs only after the current password is verified, so equality here means the
            // user is really reusing it.
            if (newPassword == CurrentPassword.Password)
            {
                MessageBox.Show("The new password cannot be the same as the old one!");
                NewPassword.Clear();
                ConfirmPassword.Clear();
                return;
            }

            Password = newPassword;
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
