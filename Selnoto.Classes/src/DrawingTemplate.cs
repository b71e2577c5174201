/*
 * Describes a drawing template by a code, a description and a link to an image document, as a
 * remotable, persistent entity. Each setter returns early on an unchanged value. Otherwise it
 * calls SetValue and raises OnPropertyChanged with the old and new values when SetValue reports a
 * change.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    public class DrawingTemplate : Entity, IRemotable, IPersistent
    {
        private string _code;
        [EditorSequence(1)]
        [UniqueCodeEditor(Editable = Editable.No, Visible = Visible.No)]
        public string Code
        {
            get => GetValue<string>(nameof(Code), ref _code);
            set
            {
                // This is an ordinal comparison, so "ab" and "AB" differ and a change that only
                // alters letter case still goes through SetValue.
                if (string.Equals(_code, value, StringComparison.Ordinal))
                    return;
                var before = Code;
                if (SetValue(nameof(Code), ref _code, value))
                {
                    OnPropertyChanged("Code", before, Code);
                }
            }
        }

        private string _description;
        [EditorSequence(2)]
        public string Description
        {
            get => GetValue<string>(nameof(Description), ref _description);
            set
            {
                if (string.Equals(_description, value, StringComparison.Ordinal))
                    return;
                var before = Description;
                if (SetValue(nameof(Description), ref _description, value))
                {
                    OnPropertyChanged("Description", before, Description);
                }
            }
        }

        private ImageDocumentLink _document;
        [EditorSequence(3)]
        public ImageDocumentLink Document
        {
            get => GetValue<ImageDocumentLink>(nameof(Document), ref _document);
            set
            {
                if (_document == value)
                    return;
                var before = Document;
                if (SetValue(nameof(Document), ref _document, value))
                {
                    OnPropertyChanged("Document", before, Document);
                }
            }
        }

        /// <summary>
        /// Both strings start empty rather than null, so the ordinal check treats a later
        /// assignment of "" as no change.
        /// </summary>
        public DrawingTemplate() : base()
        {
            _description = "";
            _code = "";
        }
    }
}
