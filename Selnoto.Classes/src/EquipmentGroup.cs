/*
 * Defines an equipment group record with a thumbnail image link, a code and a description, and
 * formats itself for display as code and description. Each setter skips an equal value; otherwise
 * it stores through SetValue and raises a notification carrying old and new values.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Equipment))]
    public class EquipmentGroup : Entity, IRemotable, IPersistent, ILicense<EquipmentLicense>, IEquipmentGroup, IExportable, IImportable,
        IMergeable
    {
        private ImageDocumentLink _thumbnail;
        public ImageDocumentLink Thumbnail
        {
            get => GetValue<ImageDocumentLink>(nameof(Thumbnail), ref _thumbnail);
            set
            {
                if (Equals(_thumbnail, value))
                    return;

                var oldValue = Thumbnail;
                SetValue<ImageDocumentLink>(nameof(Thumbnail), ref _thumbnail, value);
                OnPropertyChanged("Thumbnail", oldValue, Thumbnail);
            }
        }

        private string _code;
        /// <summary>
        /// The editor attribute marks Code hidden yet still editable.
        /// </summary>
        [UniqueCodeEditor(Visible = Visible.Hidden, Editable = Editable.Enabled)]
        public string Code
        {
            get => GetValue<string>(nameof(Code), ref _code);
            set
            {
                if (string.Equals(_code, value, StringComparison.Ordinal))
                    return;

                var oldValue = Code;
                SetValue<string>(nameof(Code), ref _code, value);
                OnPropertyChanged("Code", oldValue, Code);
            }
        }

        private string _description;
        [TextBoxEditor]
        public string Description
        {
            get => GetValue<string>(nameof(Description), ref _description);
            set
            {
                if (string.Equals(_description, value, StringComparison.Ordinal))
                    return;

                var oldValue = Description;
                SetValue<string>(nameof(Description), ref _description, value);
                OnPropertyChanged("Description", oldValue, Description);
            }
        }

        /// <summary>
        /// Joins code and description with a colon, so Code "EX" and Description "Excavators" give
        /// "EX: Excavators". The fields are not initialised here, and string.Format writes null as
        /// empty, so a new group renders ": ".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: {1}", Code, Description);
        }
    }
}
