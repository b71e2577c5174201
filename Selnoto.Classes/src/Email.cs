/*
 * Holds an email's recipients in To, CC and BCC arrays, plus a subject and a message, tracked
 * under the "Email Integration" label. The getters call GetValue without a property name, while
 * the setters pass nameof. Each setter raises OnPropertyChanged with the old and new values when
 * SetValue reports a change.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking("Email Integration")]
    public class Email : Entity, IPersistent
    {
        private string[] _to;

        public string[] To
        {
            get => GetValue( ref _to);
            set
            {
                // Arrays compare by reference, so assigning a new array with the same addresses
                // still counts as a change. Editing elements of the current array bypasses the
                // setter and raises nothing.
                if (_to == value)
                    return;
                var before = To;
                if (SetValue(nameof(To), ref _to, value))
                {
                    OnPropertyChanged("To", before, To);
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
                    OnPropertyChanged("CC", before, CC);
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
                    OnPropertyChanged("BCC", before, BCC);
                }
            }
        }


        private string _subject;
        public string Subject
        {
            get => GetValue( ref _subject);
            set
            {
                // A null subject written over a null field is equal and returns early, while null
                // and "" count as different.
                if (string.Equals(_subject, value, StringComparison.Ordinal))
                    return;
                var before = Subject;
                if (SetValue(nameof(Subject), ref _subject, value))
                {
                    OnPropertyChanged("Subject", before, Subject);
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
                    OnPropertyChanged("Message", before, Message);
                }
            }
        }

        /// <summary>
        /// The recipient arrays start empty, never null, while Subject and Message stay null until
        /// set.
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
