using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Email record whose recipient lists start as empty arrays rather than null.
    /// </summary>
    [UserTracking("Email Integration")]
    public class Email : Entity, IPersistent
    {
        private string[] _to;

        public string[] To
        {
            get => GetValue( ref _to);
            set
            {
                // Arrays are compared by reference, so assigning a new array with the same
                // addresses still counts as a change.
                if (_to == value)
                    return;
                var before = To;
                if (SetValue(nameof(To), ref _to, value))
                {
                    var after = To;
                    OnPropertyChanged("To", before, after);
                }
            }
        }

        private string[] _cc;

        public string[] CC
        {
            get => GetValue(ref _cc);
            set
            {
                if (_cc == value)
                    return;
                var before = CC;
                if (SetValue(nameof(CC), ref _cc, value))
                {
                    var after = CC;
                    OnPropertyChanged("CC", before, after);
                }
            }
        }

        private string[] _bcc;

        public string[] BCC
        {
            get => GetValue(ref _bcc);
            set
            {
                if (_bcc == value)
                    return;
                var before = BCC;
                if (SetValue(nameof(BCC), ref _bcc, value))
                {
                    var after = BCC;
                    OnPropertyChanged("BCC", before, after);
                }
            }
        }


        private string _subject;
        public string Subject
        {
            get => GetValue( ref _subject);
            set
            {
                // The ordinal comparison means that a change of case alone still counts as a
                // change.
                if (string.Equals(_subject, value, StringComparison.Ordinal))
                    return;
                var before = Subject;
                if (SetValue(nameof(Subject), ref _subject, value))
                {
                    var after = Subject;
                    OnPropertyChanged("Subject", before, after);
                }
            }
        }

        private string _message;
        public string Message
        {
            get => GetValue( ref _message);
            set
            {
                if (string.Equals(_message, value, StringComparison.Ordinal))
                    return;
                var before = Message;
                if (SetValue(nameof(Message), ref _message, value))
                {
                    var after = Message;
                    OnPropertyChanged("Message", before, after);
                }
            }
        }

        /// <summary>
        /// Empty arrays let callers enumerate the recipient lists without a null check.
        /// </summary>
        public Email()
            : base()
        {
            _bcc = Array.Empty<string>();
            _cc = Array.Empty<string>();
            _to = Array.Empty<string>();
        }
    }
}
