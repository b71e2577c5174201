/*
 * Two link types that each point at a Document by Guid and carry its file name for display. The
 * classes are alike except for the editor attribute on ID and the SecondaryIndex mark on
 * VectorDocumentLink.FileName. Each setter compares the new value with the stored one and raises
 * OnPropertyChanged with the old and new values only when they differ, so reassigning the same
 * value sends no notification. ToString returns the file name.
 */
using AutoProperties;
using System;
using System.Text.Json.Serialization;

namespace ObmeLor.Core
{
    public class PDFDocumentLink : EntityLink<Document>
    {
        private Guid _id;
        private string _fileName;

        [PDFDocumentEditor]
        [Caption("")]
        public override Guid ID
        {
            get => _id;
            set
            {
                // Guid equality is by value, so assigning an equal Guid returns early without a
                // change notification.
                if (_id == value) return;
                var before = ID;
                _id = value;
                var after = ID;
                OnPropertyChanged(nameof(ID), before, after);
            }
        }
        
        [TextBoxEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public string FileName
        {
            get => _fileName;
            set
            {
                // Ordinal comparison is case sensitive: "a.pdf" to "A.pdf" counts as a change,
                // while null to null does not.
                if (String.Equals(_fileName, value, StringComparison.Ordinal)) return;
                var before = FileName;
                _fileName = value;
                var after = FileName;
                OnPropertyChanged(nameof(FileName), before, after);
            }
        }
        
        public override string ToString()
        {
            // Returns null until FileName is first set, since the backing field starts as null.
            return FileName;
        }
        
    }
        
    
    public class VectorDocumentLink : EntityLink<Document>
    {
        private Guid _id;
        private string _fileName;

        [VectorDocumentEditor]
        [Caption("")]
        public override Guid ID
        {
            get => _id;
            set
            {
                if (_id == value) return;
                var before = ID;
                _id = value;
                var after = ID;
                OnPropertyChanged(nameof(ID), before, after);
            }
        }
        
        [SecondaryIndex]
        [TextBoxEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public string FileName
        {
            get => _fileName;
            set
            {
                if (String.Equals(_fileName, value, StringComparison.Ordinal)) return;
                var before = FileName;
                _fileName = value;
                var after = FileName;
                OnPropertyChanged(nameof(FileName), before, after);
            }
        }
        
        public override string ToString()
        {
            return FileName;
        }
        
    }
}
