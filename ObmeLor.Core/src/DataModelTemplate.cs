/*
 * Holds one record of named text templates and raises a change notification on every real edit.
 * Each setter returns early when the new value equals the stored one; otherwise it stores the
 * value and passes the property name with the old and new values to OnPropertyChanged, which is
 * inherited from Entity. Strings compare ordinally, so a change of case alone counts as a change.
 * Editor attributes number Name through Default from 1 to 8 and hide Model and Sequence from
 * normal editing.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace ObmeLor.Core
{
    public class DataModelTemplate : Entity, IRemotable, IPersistent, ISequenceable, ILicense<CoreLicense>
    {
        /// <summary>
        /// Backing field for Model; inside this class it is only changed through the setter, so
        /// every change passes the equality check and the notification.
        /// </summary>
        private string _model;
        /// <summary>
        /// The attribute spells out ObmeLor.Core.Visible in full because inside this class the bare
        /// name Visible refers to the bool property declared below, not to the type.
        /// </summary>
        [TextBoxEditor(Visible = ObmeLor.Core.Visible.Hidden, Editable = ObmeLor.Core.Editable.Hidden)]
        public string Model
        {
            get => _model;
            set
            {
                // Ordinal equality treats two nulls as equal, so setting null twice raises
                // nothing, while null against an empty string counts as a change.
                if (string.Equals(_model, value, StringComparison.Ordinal))
                    return;
                // Before and after are read back through the getter and boxed to object, so the
                // same OnPropertyChanged call shape serves the string, bool and long properties
                // alike.
                var before = (object) Model;
                _model = value;
                var after = (object) Model;
                // The notification comes only after the field is updated, so a handler that reads
                // Model sees the new value.
                OnPropertyChanged("Model", before, after);
            }
        }

        private string _name;
        [EditorSequence( 1 )]
        [TextBoxEditor()]
        public string Name
        {
            get => _name;
            set
            {
                if (string.Equals(_name, value, StringComparison.Ordinal))
                    return;
                var before = (object) Name;
                _name = value;
                var after = (object) Name;
                OnPropertyChanged("Name", before, after);
            }
        }

        private string _to;
        [EditorSequence( 2 )]
        [TextBoxEditor(Editable = ObmeLor.Core.Editable.Enabled)]
        public string To
        {
            get => _to;
            set
            {
                if (string.Equals(_to, value, StringComparison.Ordinal))
                    return;
                var before = (object) To;
                _to = value;
                var after = (object) To;
                OnPropertyChanged("To", before, after);
            }
        }

        private string _subject;
        [EditorSequence( 3 )]
        [TextBoxEditor(Editable = ObmeLor.Core.Editable.Enabled)]
        public string Subject
        {
            get => _subject;
            set
            {
                if (string.Equals(_subject, value, StringComparison.Ordinal))
                    return;
                var before = (object) Subject;
                _subject = value;
                var after = (object) Subject;
                OnPropertyChanged("Subject", before, after);
            }
        }

        private string _attachmentName;
        [EditorSequence( 4 )]
        [TextBoxEditor(Editable = ObmeLor.Core.Editable.Enabled)]
        public string AttachmentName
        {
            get => _attachmentName;
            set
            {
                if (string.Equals(_attachmentName, value, StringComparison.Ordinal))
                    return;
                var before = (object) AttachmentName;
                _attachmentName = value;
                var after = (object) AttachmentName;
                OnPropertyChanged("AttachmentName", before, after);
            }
        }

        private string _template;
        [EditorSequence( 5 )]
        [TextBoxEditor(Editable = ObmeLor.Core.Editable.Enabled)]
        public string Template
        {
            get => _template;
            set
            {
                if (string.Equals(_template, value, StringComparison.Ordinal))
                    return;
                var before = (object) Template;
                _template = value;
                var after = (object) Template;
                OnPropertyChanged("Template", before, after);
            }
        }

        private bool _isHtml;
        [EditorSequence( 6 )]
        [Caption("HTML Body")]
        [CheckBoxEditor()]
        public bool IsHtml
        {
            get => _isHtml;
            set
            {
                // For bools only a real flip notifies; setting IsHtml from false to true passes
                // boxed false and true.
                if (_isHtml == value)
                    return;
                var before = (object) IsHtml;
                _isHtml = value;
                var after = (object) IsHtml;
                OnPropertyChanged("IsHtml", before, after);
            }
        }

        private bool _visible;
        [EditorSequence( 7 )]
        [CheckBoxEditor()]
        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value)
                    return;
                var before = (object) Visible;
                _visible = value;
                var after = (object) Visible;
                OnPropertyChanged("Visible", before, after);
            }
        }

        private bool _default;
        [EditorSequence( 8 )]
        [CheckBoxEditor()]
        public bool Default
        {
            get => _default;
            set
            {
                if (_default == value)
                    return;
                var before = (object) Default;
                _default = value;
                var after = (object) Default;
                OnPropertyChanged("Default", before, after);
            }
        }

        /// <summary>
        /// Sequence has no EditorSequence number and takes a NullEditor instead of a text box or
        /// check box editor.
        /// </summary>
        private long _sequence;
        [NullEditor()]
        public long Sequence
        {
            get => _sequence;
            set
            {
                if (_sequence == value)
                    return;
                var before = (object) Sequence;
                _sequence = value;
                var after = (object) Sequence;
                // nameof(Sequence) yields the string "Sequence", the same form the other setters
                // write as literals.
                OnPropertyChanged(nameof (Sequence), before, after);
            }
        }
    }
}
