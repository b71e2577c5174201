/*
 * Defines a fuel type record with a code and description, plus a link type that carries the same
 * two fields next to the referenced ID. Both constructors start the strings as empty rather than
 * null. Both sets of setters compare ordinally and skip unchanged values before storing and
 * notifying with old and new values. A static constructor registers Code and Description as
 * default columns.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class EquipmentFuelType : Entity, IRemotable, IPersistent, ILicense<EquipmentLicense>
    {

        /// <summary>
        /// Runs once per type before first use, so each column is added once rather than once per
        /// instance.
        /// </summary>
        static EquipmentFuelType()
        {
            DefaultColumns.Add((EquipmentFuelType x) => x.Code);
            DefaultColumns.Add((EquipmentFuelType x) => x.Description);
        }

        public EquipmentFuelType()
        {
            _description = "";
            _code = "";
        }

        private string _code;
        /// <summary>
        /// The entity's Code uses the unique-code editor, while the link's Code has no editor
        /// attribute.
        /// </summary>
        [UniqueCodeEditor]
        public string Code
        {
            get => GetValue<string>(nameof(Code), ref _code);
            set
            {
                // Ordinal comparison makes "diesel" to "Diesel" a change that raises a
                // notification, while assigning identical text raises none.
                if (string.Equals(_code, value, StringComparison.Ordinal))
                    return;

                var oldValue = Code;
                SetValue<string>(nameof(Code), ref _code, value);
                OnPropertyChanged("Code", oldValue, Code);
            }
        }

        private string _description;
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
    }

    public class EquipmentFuelTypeLink : EntityLink<EquipmentFuelType>
    {
        public EquipmentFuelTypeLink()
        {
            _description = "";
            _code = "";
        }

        private Guid _id;
        /// <summary>
        /// The ID is chosen through a code popup over EquipmentFuelType records.
        /// </summary>
        [CodePopupEditor(typeof(EquipmentFuelType))]
        public override Guid ID
        {
            get => GetValue<Guid>(nameof(ID), ref _id);
            set
            {
                if (_id == value)
                    return;

                var oldValue = ID;
                SetValue<Guid>(nameof(ID), ref _id, value);
                OnPropertyChanged("ID", oldValue, ID);
            }
        }

        private string _code;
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
    }

}
