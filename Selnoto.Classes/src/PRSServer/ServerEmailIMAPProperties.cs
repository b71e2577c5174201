/*
 * Holds connection settings for a mail account reached by host and port, with domain, user name
 * and password credentials. Each setter returns early on an equal value, and otherwise stores it
 * and raises OnPropertyChanged with the previous and new values. Its members match
 * ServerEmailExchangeProperties one for one, but the two are separate types with no shared base
 * beyond BaseObject.
 */
using System;

using ObmeLor.Core;

namespace PRSServer
{
    [ObmeLor.Core.AdministratorOnly]
    public class ServerEmailIMAPProperties : BaseObject
    {

        private string _host;
        [ObmeLor.Core.EditorSequence(1)]
        public string Host
        {
            get => GetValue(ref _host, nameof(Host));
            set
            {
                // Because the comparison is ordinal, null and "" are different values, and so are
                // strings that differ only in letter case.
                if (string.Equals(_host, value, StringComparison.Ordinal))
                    return;
                var oldValue = Host;
                SetValue(ref _host, nameof(Host), value);
                OnPropertyChanged(nameof(Host), oldValue, Host);
            }
        }

        private int _port;
        [EditorSequence(2)]
        public int Port
        {
            get => GetValue(ref _port, nameof(Port));
            set
            {
                // An equal port value skips the store and the notification entirely.
                if (_port == value)
                    return;
                var oldValue = Port;
                SetValue(ref _port, nameof(Port), value);
                OnPropertyChanged(nameof(Port), oldValue, Port);
            }
        }

        private string _domain;
        [EditorSequence(3)]
        public string Domain
        {
            get => GetValue(ref _domain, nameof(Domain));
            set
            {
                if (string.Equals(_domain, value, StringComparison.Ordinal))
                    return;
                var oldValue = Domain;
                SetValue(ref _domain, nameof(Domain), value);
                OnPropertyChanged(nameof(Domain), oldValue, Domain);
            }
        }

        private string _userName;
        [EditorSequence(4)]
        public string UserName
        {
            get => GetValue(ref _userName, nameof(UserName));
            set
            {
                if (string.Equals(_userName, value, StringComparison.Ordinal))
                    return;
                var oldValue = UserName;
                SetValue(ref _userName, nameof(UserName), value);
                OnPropertyChanged(nameof(UserName), oldValue, UserName);
            }
        }

        private string _password;
        [ObmeLor.Core.PasswordEditor()]
        [EditorSequence(5)]
        public string Password
        {
            get => GetValue(ref _password, nameof(Password));
            set
            {
                if (string.Equals(_password, value, StringComparison.Ordinal))
                    return;
                var oldValue = Password;
                SetValue(ref _password, nameof(Password), value);
                OnPropertyChanged(nameof(Password), oldValue, Password);
            }
        }

        /// <summary>
        /// The empty-string starting values mean a later assignment of "" matches and fires no
        /// notification, while an assignment of null counts as a change. Port keeps its default of
        /// 0.
        /// </summary>
        public ServerEmailIMAPProperties()
        {
            _password = "";
            _userName = "";
            _domain = "";
            _host = "";
        }

    }
}
