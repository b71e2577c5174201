/*
 * Defines a reference to an EquipmentGroup that carries its ID plus copied Code, Description and
 * Thumbnail. It also defines the lookup that lists groups by ID, Code and Description, sorted by
 * Code. Each field is read through GetValue and written through SetValue, and the ID is picked
 * with a lookup editor over EquipmentGroup.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class EquipmentGroupLink : EntityLink<EquipmentGroup>, IEquipmentGroup
    {
        private Guid _id;
        [LookupEditor(typeof(EquipmentGroup))]
        public override Guid ID { get => GetValue(ref _id); set => SetValue(ref _id, value); }

        private String _code;
        [CodeEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
        public String Code { get => GetValue(ref _code); set => SetValue(ref _code, value); }

        private String _description;
        [TextBoxEditor(Editable = Editable.Hidden)]
        public String Description { get => GetValue(ref _description); set => SetValue(ref _description, value); }

        private ImageDocumentLink _thumbnail;
        [NullEditor]
        public ImageDocumentLink Thumbnail { get => GetValue(ref _thumbnail); set => SetValue(ref _thumbnail, value); }

        /// <summary>
        /// Joins the code and description, so Code "PUMP" with Description "Pumps" gives "PUMP:
        /// Pumps"; interpolating a null part yields empty text, such as ": Pumps".
        /// </summary>
        public override string ToString()
        {
            return $"{Code}: {Description}";
        }
    }

    public class EquipmentGroupLookups : EntityLookup<EquipmentGroup>
    {
        public override Columns<EquipmentGroup> DefineColumns() => Columns.None<EquipmentGroup>()
            .Add(e => e.ID, e => e.Code, e => e.Description);

        public override Filter<EquipmentGroup> DefineFilter() => null;

        public override SortOrder<EquipmentGroup> DefineSortOrder() => new SortOrder<EquipmentGroup>(
            u => u.Code);
    }
}
