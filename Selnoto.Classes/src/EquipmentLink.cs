/*
 * References an Equipment record by ID with its Code and Description, and defines the lookup that
 * lists equipment alongside its group code. The ID uses a code popup editor over Equipment with
 * CanAdd set.
 */
using System;
using System.Linq;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class EquipmentLink : EntityLink<Equipment>, IEquipment
    {
        private Guid _id;
        [CodePopupEditor(typeof(Equipment), CanAdd= true)]
        public override Guid ID { get => GetValue(ref _id); set => SetValue(ref _id, value); }

        private String _code;
        [CodeEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
        public String Code { get => GetValue(ref _code); set => SetValue(ref _code, value); }

        private String _description;
        [TextBoxEditor(Editable = Editable.Hidden)]
        public String Description { get => GetValue(ref _description); set => SetValue(ref _description, value); }
    }

    public class EquipmentLookups : EntityLookup<Equipment>
    {
        public override Columns<Equipment> DefineColumns() => Columns.None<Equipment>()
            .Add(u => u.ID, u => u.Group.Code, u => u.Code, u => u.Description);

        public override Filter<Equipment> DefineFilter() => null;

        /// <summary>
        /// Sorting by group code first keeps each group's items together, and within a group they
        /// are ordered by their own Code.
        /// </summary>
        public override SortOrder<Equipment> DefineSortOrder() => new SortOrder<Equipment>(u => u.Group.Code)
            .ThenBy(u => u.Code);
    }
}
