/*
 * Holds one user account as a change-tracked entity: each settable property keeps its value in a
 * private field and, when a new value differs from the stored one, reports the old and new values
 * through OnPropertyChanged under the property's name. The attributes on each property drive the
 * editor: EditorSequence sets the order, either in the ungrouped first block or inside the "2FA"
 * and "Email Settings" groups, and the editor attributes pick the control and its visibility. The
 * static constructor registers the default User ID and Password columns before the type is used.
 * SecurityGroup and Platform are built lazily through InitializeField, and Logins is declared as
 * an aggregate. GenerateAuthenticationToken makes fresh random bytes to store in
 * AuthenticatorToken.
 */
using System;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObmeLor.Core
{
    /// <summary>
    /// User account with credentials, PIN, security group, two-factor and email settings.
    /// </summary>
    [UserTracking("Core Functionality")]
    public class User : Entity, IPersistent, IRemotable, IImportable, IOneToMany<SecurityGroup>, ILicense<CoreLicense>
    {
        /// <summary>
        /// Each of these fields is assigned only inside its own property setter (useSSL also has an
        /// initializer), so every change made through the properties goes through the equality
        /// check and the change notification.
        /// </summary>
        private string userID;
        private string? password;
        private System.DateTime passwordExpiration;
        private string? description;
        private string? networkID;
        private string pIN;
        private SecurityGroupLink? _securityGroup;
        private bool disabled;
        private UserPlatform? _platform;
        private bool use2FA;
        private TwoFactorAuthenticationType twoFactorAuthenticationType;
        /// <summary>
        /// Holds whatever array reference the setter was given, not a copy.
        /// </summary>
        private byte[]? authenticatorToken;
        private string? recipient2FA;
        private EmailType emailType;
        private string? emailHost;
        private int emailPort;
        private string? emailDomain;
        /// <summary>
        /// SSL is on by default for a new user; every other email setting starts at its type
        /// default.
        /// </summary>
        private bool useSSL = true;
        private string? emailAddress;
        private string? emailUserID;
        private string? emailPassword;
        private string? sMTPHost;
        private int sMPTPort;
        private string? sMTPUserName;
        private string? sMTPPassword;
        /// <summary>
        /// Backs the Logins aggregate property; it starts at zero for a new user.
        /// </summary>
        private int logins;

        [EditorSequence(1)]
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        public virtual string UserID
        {
            get { return userID; }
            set
            {
                // Ordinal comparison is exact and case-sensitive, so renaming "admin" to "Admin"
                // raises a change. Null to null returns early, but null to an empty string counts
                // as a change.
                if (string.Equals(userID, value, StringComparison.Ordinal))
                {
                    return;
                }

                // Old and new values are read through the getter rather than the field. Because
                // UserID is virtual, an overriding getter decides what the notification reports.
                var oldUserID = UserID;
                userID = value;
                var newUserID = UserID;
                // The property name is passed as a literal, so renaming the property without
                // updating this string makes the notification use the old name.
                OnPropertyChanged("UserID", oldUserID, newUserID);
            }
        }

        /// <summary>
        /// Runs once per type, before first use of User, so the default User ID and Password
        /// columns are registered before any query asks for them.
        /// </summary>
        static User()
        {
            // The lambda refers to the member itself rather than to a string, so a rename of
            // UserID carries through to this registration. The caption is the text given here.
            DefaultColumns.Add<User>(x => x.UserID, 0, "User ID");
            // Password is registered as a default column even though its editor attribute hides it
            // from default views.
            DefaultColumns.Add<User>(x => x.Password, 0, "Password");
        }

        /// <summary>
        /// The password is hidden from default views, but the editor can show it through its view
        /// button.
        /// </summary>
        [EditorSequence(2)]
        [PasswordEditor('#', Visible = Visible.Hidden, Editable = Editable.Enabled, ViewButtonVisible = true)]
        public virtual string? Password
        {
            get { return password; }
            set
            {
                // Same exact, case-sensitive rule as UserID: a password differing only by case or
                // by a trailing space is stored and reported.
                if (string.Equals(password, value, StringComparison.Ordinal))
                {
                    return;
                }

                // Password is virtual too, so the reported values come from whatever getter is in
                // force.
                var oldPassword = Password;
                password = value;
                var newPassword = Password;
                OnPropertyChanged("Password", oldPassword, newPassword);
            }
        }

        /// <summary>
        /// No editor is shown, so this value is set only from code.
        /// </summary>
        [NullEditor]
        public System.DateTime PasswordExpiration
        {
            get { return passwordExpiration; }
            set
            {
                // DateTime equality compares ticks only, so a value that differs just in Kind,
                // such as Utc versus Local with the same ticks, is treated as unchanged and is not
                // stored.
                if (System.DateTime.Equals(passwordExpiration, value))
                {
                    return;
                }

                var oldPasswordExpiration = PasswordExpiration;
                passwordExpiration = value;
                var newPasswordExpiration = PasswordExpiration;
                OnPropertyChanged("PasswordExpiration", oldPasswordExpiration, newPasswordExpiration);
            }
        }

        [EditorSequence(3)]
        [TextBoxEditor(Visible = Visible.Default)]
        public string? Description
        {
            get { return description; }
            set
            {
                // Leading or trailing whitespace makes the strings unequal, so such an edit raises
                // a change.
                if (string.Equals(description, value, StringComparison.Ordinal))
                {
                    return;
                }

                var oldDescription = Description;
                description = value;
                var newDescription = Description;
                OnPropertyChanged("Description", oldDescription, newDescription);
            }
        }

        [EditorSequence(4)]
        [Caption("Network ID")]
        public String? NetworkID
        {
            get { return networkID; }
            set
            {
                if (string.Equals(networkID, value, StringComparison.Ordinal))
                {
                    return;
                }

                var oldNetworkID = NetworkID;
                networkID = value;
                var newNetworkID = NetworkID;
                OnPropertyChanged("NetworkID", oldNetworkID, newNetworkID);
            }
        }

        [EditorSequence(5)]
        [PINEditor(Visible = Visible.Default)]
        public string PIN
        {
            get { return pIN; }
            set
            {
                // The PIN is kept as text, so "0123" and "123" are different values and leading
                // zeros survive.
                if (string.Equals(pIN, value, StringComparison.Ordinal))
                {
                    return;
                }

                var oldPIN = PIN;
                pIN = value;
                var newPIN = PIN;
                OnPropertyChanged("PIN", oldPIN, newPIN);
            }
        }

        /// <summary>
        /// Created on first access through InitializeField; there is no setter, so change the
        /// link's own properties.
        /// </summary>
        [EditorSequence(6)]
        public SecurityGroupLink SecurityGroup => this.InitializeField(ref _securityGroup, nameof(SecurityGroup));

        [EditorSequence(7)]
        [CheckBoxEditor(Visible = Visible.Default)]
        public bool Disabled
        {
            get { return disabled; }
            set
            {
                // Only the flag is stored; setting Disabled does not touch any other field of the
                // user.
                if (disabled == value)
                {
                    return;
                }

                var oldDisabled = Disabled;
                disabled = value;
                var newDisabled = Disabled;
                OnPropertyChanged("Disabled", oldDisabled, newDisabled);
            }
        }

        /// <summary>
        /// Created on first access, like SecurityGroup; it holds the desktop and mobile versions
        /// recorded for this user.
        /// </summary>
        public UserPlatform Platform => this.InitializeField(ref _platform, nameof(Platform));

        /// <summary>
        /// The fields in the "2FA" group are ordered by the second EditorSequence argument.
        /// </summary>
        [EditorSequence("2FA", 1)]
        [CheckBoxEditor]
        public bool Use2FA
        {
            get { return use2FA; }
            set
            {
                // Turning 2FA on or off changes only this flag; the type, token and recipient keep
                // their values.
                if (use2FA == value)
                {
                    return;
                }

                var oldUse2FA = Use2FA;
                use2FA = value;
                var newUse2FA = Use2FA;
                OnPropertyChanged("Use2FA", oldUse2FA, newUse2FA);
            }
        }

        [EditorSequence("2FA", 2)]
        [EnumLookupEditor(typeof(TwoFactorAuthenticationType))]
        [Caption("Type")]
        public TwoFactorAuthenticationType TwoFactorAuthenticationType
        {
            get { return twoFactorAuthenticationType; }
            set
            {
                // Enums compare by underlying value, and any value cast to the enum is stored
                // without a range check.
                if (twoFactorAuthenticationType == value)
                {
                    return;
                }

                var oldTwoFactorAuthenticationType = TwoFactorAuthenticationType;
                twoFactorAuthenticationType = value;
                var newTwoFactorAuthenticationType = TwoFactorAuthenticationType;
                // The notification name matches the property name, which is also the enum's type
                // name.
                OnPropertyChanged("TwoFactorAuthenticationType", oldTwoFactorAuthenticationType,
                    newTwoFactorAuthenticationType);
            }
        }

        /// <summary>
        /// Equals on byte arrays compares references, so assigning a new array with equal contents
        /// still raises a change.
        /// </summary>
        [NullEditor]
        public byte[]? AuthenticatorToken
        {
            get { return authenticatorToken; }
            set
            {
                // Null to null returns early; null to an array or an array to null always raises a
                // change.
                if (Equals(authenticatorToken, value))
                {
                    return;
                }

                var oldAuthenticatorToken = AuthenticatorToken;
                // Stored without copying, so later writes into the caller's array alter this token
                // with no notification.
                authenticatorToken = value;
                var newAuthenticatorToken = AuthenticatorToken;
                OnPropertyChanged("AuthenticatorToken", oldAuthenticatorToken, newAuthenticatorToken);
            }
        }

        /// <summary>
        /// Where the second factor is sent; shown with the caption "Address".
        /// </summary>
        [EditorSequence("2FA", 3)]
        [TextBoxEditor]
        [Caption("Address")]
        public string? Recipient2FA
        {
            get { return recipient2FA; }
            set
            {
                // Exact string comparison, as for the other text fields.
                if (string.Equals(recipient2FA, value, StringComparison.Ordinal))
                {
                    return;
                }

                var oldRecipient2FA = Recipient2FA;
                recipient2FA = value;
                var newRecipient2FA = Recipient2FA;
                OnPropertyChanged("Recipient2FA", oldRecipient2FA, newRecipient2FA);
            }
        }

        /// <summary>
        /// All email settings but EmailAddress are hidden from default views.
        /// </summary>
        [EditorSequence("Email Settings", 1)]
        [EnumLookupEditor(typeof(EmailType), Visible = Visible.Hidden)]
        public EmailType EmailType
        {
            get { return emailType; }
            set
            {
                // A new user starts at the enum's default value, since emailType has no
                // initializer.
                if (emailType == value)
                {
                    return;
                }

                var oldEmailType = EmailType;
                emailType = value;
                var newEmailType = EmailType;
                OnPropertyChanged("EmailType", oldEmailType, newEmailType);
            }
        }

        [EditorSequence("Email Settings", 2)]
        [TextBoxEditor(Visible = Visible.Hidden)]
        public string? EmailHost
        {
            get { return emailHost; }
            set
            {
                if (string.Equals(emailHost, value, StringComparison.Ordinal))
                {
                    return;
                }

                var oldEmailHost = EmailHost;
                emailHost = value;
                var newEmailHost = EmailHost;
                OnPropertyChanged("EmailHost", oldEmailHost, newEmailHost);
            }
        }

        [EditorSequence("Email Settings", 3)]
        [IntegerEditor(Visible = Visible.Hidden)]
        public int EmailPort
        {
            get { return emailPort; }
            set
            {
                // No range check is made, so zero or negative numbers are accepted; zero is what a
                // new user holds.
                if (emailPort == value)
                {
                    return;
                }

                var oldEmailPort = EmailPort;
                emailPort = value;
                var newEmailPort = EmailPort;
                OnPropertyChanged("EmailPort", oldEmailPort, newEmailPort);
            }
        }

        [EditorSequence("Email Settings", 4)]
        [TextBoxEditor(Visible = Visible.Hidden)]
        public string? EmailDomain
        {
            get { return emailDomain; }
            set
            {
                if (string.Equals(emailDomain, value, StringComparison.Ordinal))
                {
                    return;
                }

                var oldEmailDomain = EmailDomain;
                emailDomain = value;
                var newEmailDomain = EmailDomain;
                OnPropertyChanged("EmailDomain", oldEmailDomain, newEmailDomain);
            }
        }

        [EditorSequence("Email Settings", 5)]
        [CheckBoxEditor(Visible = Visible.Hidden)]
        public bool UseSSL
        {
            get { return useSSL; }
            set
            {
                // Because the field starts as true, setting false on a new user is a real change
                // and is reported, while setting true is not.
                if (useSSL == value)
                {
                    return;
                }

                var oldUseSSL = UseSSL;
                useSSL = value;
                var newUseSSL = UseSSL;
                OnPropertyChanged("UseSSL", oldUseSSL, newUseSSL);
            }
        }

        [EditorSequence("Email Settings", 6)]
        [TextBoxEditor(Visible = Visible.Default)]
        public string? EmailAddress
        {
            get { return emailAddress; }
            set
            {
                // EmailAddress is the only email setting whose editor is visible by default.
                if (string.Equals(emailAddress, value, StringComparison.Ordinal))
                {
                    return;
                }

                var oldEmailAddress = EmailAddress;
                emailAddress = value;
                var newEmailAddress = EmailAddress;
                OnPropertyChanged("EmailAddress", oldEmailAddress, newEmailAddress);
            }
        }

        [EditorSequence("Email Settings", 7)]
        [TextBoxEditor(Visible = Visible.Hidden)]
        public string? EmailUserID
        {
            get { return emailUserID; }
            set
            {
                if (string.Equals(emailUserID, value, StringComparison.Ordinal))
                {
                    return;
                }

                var oldEmailUserID = EmailUserID;
                emailUserID = value;
                var newEmailUserID = EmailUserID;
                OnPropertyChanged("EmailUserID", oldEmailUserID, newEmailUserID);
            }
        }

        [EditorSequence("Email Settings", 8)]
        [PasswordEditor('#', Visible = Visible.Hidden)]
        public string? EmailPassword
        {
            get { return emailPassword; }
            set
            {
                // The setter compares the text as given; a change of case is reported like any
                // other edit.
                if (string.Equals(emailPassword, value, StringComparison.Ordinal))
                {
                    return;
                }

                var oldEmailPassword = EmailPassword;
                emailPassword = value;
                var newEmailPassword = EmailPassword;
                OnPropertyChanged("EmailPassword", oldEmailPassword, newEmailPassword);
            }
        }

        [EditorSequence("Email Settings", 9)]
        [TextBoxEditor(Visible = Visible.Hidden)]
        public string? SMTPHost
        {
            get { return sMTPHost; }
            set
            {
                if (string.Equals(sMTPHost, value, StringComparison.Ordinal))
                {
                    return;
                }

                var oldSMTPHost = SMTPHost;
                sMTPHost = value;
                var newSMTPHost = SMTPHost;
                OnPropertyChanged("SMTPHost", oldSMTPHost, newSMTPHost);
            }
        }

        /// <summary>
        /// Both the property and its change event use the name "SMPTPort", so any code that binds
        /// by name must use that spelling.
        /// </summary>
        [EditorSequence("Email Settings", 10)]
        [IntegerEditor(Visible = Visible.Hidden)]
        public int SMPTPort
        {
            get { return sMPTPort; }
            set
            {
                // Same pattern as EmailPort: any int is accepted and zero is the starting value.
                if (sMPTPort == value)
                {
                    return;
                }

                var oldSMPTPort = SMPTPort;
                sMPTPort = value;
                var newSMPTPort = SMPTPort;
                OnPropertyChanged("SMPTPort", oldSMPTPort, newSMPTPort);
            }
        }

        [EditorSequence("Email Settings", 11)]
        [TextBoxEditor(Visible = Visible.Hidden)]
        public string? SMTPUserName
        {
            get { return sMTPUserName; }
            set
            {
                if (string.Equals(sMTPUserName, value, StringComparison.Ordinal))
                {
                    return;
                }

                var oldSMTPUserName = SMTPUserName;
                sMTPUserName = value;
                var newSMTPUserName = SMTPUserName;
                OnPropertyChanged("SMTPUserName", oldSMTPUserName, newSMTPUserName);
            }
        }

        [EditorSequence("Email Settings", 12)]
        [PasswordEditor('#', Visible = Visible.Hidden)]
        public string? SMTPPassword
        {
            get { return sMTPPassword; }
            set
            {
                if (string.Equals(sMTPPassword, value, StringComparison.Ordinal))
                {
                    return;
                }

                var oldSMTPPassword = SMTPPassword;
                sMTPPassword = value;
                var newSMTPPassword = SMTPPassword;
                OnPropertyChanged("SMTPPassword", oldSMTPPassword, newSMTPPassword);
            }
        }

        /// <summary>
        /// Filled by the LoginCount aggregate, so values set here are replaced by the count of
        /// Login rows.
        /// </summary>
        [Aggregate(typeof(LoginCount))]
        [NullEditor]
        public int Logins
        {
            get { return logins; }
            set
            {
                // The setter still checks equality and notifies like the others, so assigning a
                // count raises a change only when it differs.
                if (logins == value)
                {
                    return;
                }

                var oldLogins = Logins;
                logins = value;
                var newLogins = Logins;
                OnPropertyChanged("Logins", oldLogins, newLogins);
            }
        }

        /// <summary>
        /// UserID has no default value, so this can return null for a new user.
        /// </summary>
        public override string ToString()
        {
            // Returns the UserID getter's value, so a virtual override of UserID also changes this
            // text.
            return UserID;
        }

        /// <summary>
        /// Returns 64 random bytes from the cryptographic generator, suitable for
        /// AuthenticatorToken; each call gives a new value.
        /// </summary>
        public static byte[] GenerateAuthenticationToken()
        {
            // The array starts zeroed and is filled with random bytes before it is returned.
            var data = new byte[32 * 2];
            // Fill overwrites every byte from a cryptographically secure source, so none of the
            // allocation's zeros reach the caller.
            RandomNumberGenerator.Fill(data);
            // The caller receives the only reference to this array; assigning it to
            // AuthenticatorToken stores that same reference.
            return data;
        }
    }
}
