/*
 * Defines a manufacturing factory record, the link type other records use to point at one, and its
 * lookup. The factory holds a name, a thumbnail image link and a sequence number. The link holds
 * the ID plus Name and Sequence fields, with Name shown in a disabled editor. The lookup lists
 * factories by ID and name. Each setter follows one pattern: skip when the value is unchanged,
 * store it, then report the old and new values.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(ManufacturingPacket))]
    public class ManufacturingFactory : Entity, IRemotable, IPersistent, ISequenceable, ILicense<ManufacturingLicense>
    {
        private String FName;
    
        [TextBoxEditor]
        public String Name
        {
            get => GetValue(ref FName);
            set
            {
                // The static String.Equals compares text by value and accepts nulls, so
                // reassigning the same name raises no notification.
                if (!String.Equals(FName, value))
                {
                    // Reading the old value through the getter before SetValue lets
                    // OnPropertyChanged report both the old and the new name.
                    var x = Name;
                    SetValue(ref FName, value);
                    OnPropertyChanged(nameof(Name), x, Name);
                }
            }
        }
    
        private ImageDocumentLink FThumbnail;
    
        public ImageDocumentLink Thumbnail
        {
            get => GetValue(ref FThumbnail);
            set
            {
                if (!Equals(FThumbnail, value))
                {
                    var x = Thumbnail;
                    SetValue(ref FThumbnail, value);
                    OnPropertyChanged(nameof(Thumbnail), x, Thumbnail);
                }
            }
        }

        /// <summary>
        /// Sequence backs the ISequenceable contract and carries NullEditor rather than an input
        /// editor.
        /// </summary>
        private long FSequence;

        [NullEditor]
        public long Sequence
        {
            get => GetValue(ref FSequence);
            set
            {
                if (FSequence == value) return;
                var x = Sequence;
                SetValue(ref FSequence, value);
                OnPropertyChanged(nameof(Sequence), x, Sequence);
            }
        }

        /// <summary>
        /// Returns Name as is, so a factory whose name was never set prints as null.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
        
    }
    
    public class ManufacturingFactoryLink : EntityLink<ManufacturingFactory>
    {
        private Guid FID;

        [LookupEditor(typeof(ManufacturingFactory))]
        public override Guid ID
        {
            get => GetValue(ref FID);
            set
            {
                if (FID == value)
                    return;
                var x = ID;
                SetValue(ref FID, value);
                this.OnPropertyChanged(nameof(ID), x, ID);
            }
        }
        
        private String FName;
        
        /// <summary>
        /// Name is shown disabled on the link, so it can be seen but not edited there.
        /// </summary>
        [TextBoxEditor(Editable = Editable.Disabled)]
        public String Name
        {
            get => GetValue(ref FName);
            set
            {
                if (string.Equals(FName, value)) return;
                var x = Name;
                SetValue(ref FName, value);
                OnPropertyChanged(nameof(Name), x, Name);
            }
        }

        private Int64 FSequence;
        
        [NullEditor]
        public Int64 Sequence
        {
            get => GetValue(ref FSequence);
            set
            {
                if (FSequence == value) return;
                var x = Sequence;
                SetValue(ref FSequence, value);
                OnPropertyChanged(nameof(Sequence), x, Sequence);
            }
        }
    }
    
    public class ManufacturingFactoryLookups : EntityLookup<ManufacturingFactory>
    {
        public override Columns<ManufacturingFactory> DefineColumns()
        {
            return Columns.None<ManufacturingFactory>().Add(
                x => x.ID,
                x => x.Name
            );
        }
        
        public override Filter<ManufacturingFactory> DefineFilter()
        {
            return null;
        }

        public override SortOrder<ManufacturingFactory> DefineSortOrder()
        {
            // Factories are listed alphabetically by Name.
            return new SortOrder<ManufacturingFactory>(x => x.Name, SortDirection.Ascending);
        }
    }
}
