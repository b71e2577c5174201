/*
 * Keeps desktop and mobile version strings as an enclosed entity. Both setters skip values that
 * are ordinal-equal to the current one and otherwise call OnPropertyChanged with the old and new
 * values. Both editors are optional to show and hidden from editing.
 */
using System;

namespace ObmeLor.Core
{
    public class UserPlatform : EnclosedEntity
    {
        private string desktopVersion;

        [TextBoxEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public string DesktopVersion
        {
            get { return desktopVersion; }
            set
            {
                // Ordinal comparison treats a change in letter case as new, while assigning null
                // to a value that is still null raises no notification.
                if (string.Equals(desktopVersion, value, StringComparison.Ordinal))
                {
                    return;
                }

                var oldDesktopVersion = DesktopVersion;
                desktopVersion = value;
                var newDesktopVersion = DesktopVersion;
                OnPropertyChanged("DesktopVersion", oldDesktopVersion, newDesktopVersion);
            }
        }

        private string? mobileVersion;

        [TextBoxEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public string MobileVersion
        {
            // Returns the backing field as it is, so the result is null until a value has been
            // assigned.
            get { return mobileVersion; }
            set
            {
                if (string.Equals(mobileVersion, value, StringComparison.Ordinal))
                {
                    return;
                }

                var oldMobileVersion = MobileVersion;
                mobileVersion = value;
                var newMobileVersion = MobileVersion;
                OnPropertyChanged("MobileVersion", oldMobileVersion, newMobileVersion);
            }
        }
    }
}
