/*
 * Defines a stored lost-time reason with an active flag, a unique code, a description, an activity
 * link and a sequence number. It also defines a link type that exposes the same code, description
 * and activity fields, and a lookup that lists only active reasons in sequence order.
 */
using ObmeLor.Core;
namespace Selnoto.Classes
{
    [UserTracking(typeof(ManufacturingPacket))]
    public class ManufacturingLostTime : Entity, IManufacturingLostTime, IRemotable, IPersistent, ISequenceable, ILicense<ManufacturingLicense>, IImportable, IExportable, IMergeable
    {
        /// <summary>
        /// New reasons start active, and the lookup filter below hides them once Active is cleared.
        /// </summary>
        public ManufacturingLostTime() : base()
        {
            Active = true;
        }
        
        [CheckBoxEditor]
        public bool Active { get => GetValue<bool>(nameof(Active)); set => SetValue(nameof(Active), value); }

        [UniqueCodeEditor(Visible = ObmeLor.Core.Visible.Default, Editable = ObmeLor.Core.Editable.Enabled)]
        public string Code { get => GetValue<string>(nameof(Code)); set => SetValue(nameof(Code), value); }
        [TextBoxEditor]
        public string Description { get => GetValue<string>(nameof(Description)); set => SetValue(nameof(Description), value); }
                
        public ActivityLink Activity { get => GetValue<ActivityLink>(nameof(Activity)); set => SetValue(nameof(Activity), value); }

        public long Sequence { get => GetValue<long>(nameof(Sequence)); set => SetValue(nameof(Sequence), value); }
    }
    public class ManufacturingLostTimeLink: EntityLink<ManufacturingLostTime>, IManufacturingLostTime
    {
        /// <summary>
        /// The ID is picked with a lookup over ManufacturingLostTime records.
        /// </summary>
        [LookupEditor(typeof(ManufacturingLostTime))]
        public override Guid ID { get => GetValue<Guid>(nameof(ID)); set => SetValue(nameof(ID), value); }
        
        /// <summary>
        /// On the link, Code and Description are shown but cannot be edited, so they display
        /// alongside the chosen ID rather than being typed in.
        /// </summary>
        [CodeEditor(Visible = ObmeLor.Core.Visible.Default, Editable = ObmeLor.Core.Editable.Hidden)]
        public string Code { get => GetValue<string>(nameof(Code)); set => SetValue(nameof(Code), value); }
        [TextBoxEditor(Editable = ObmeLor.Core.Editable.Hidden)]
        public string Description { get => GetValue<string>(nameof(Description)); set => SetValue(nameof(Description), value); }
        
        public ActivityLink Activity { get => GetValue<ActivityLink>(nameof(Activity)); set => SetValue(nameof(Activity), value); }

    }
    public class ManufacturingLostTimeLookups : EntityLookup<ManufacturingLostTime>
    {
        public override ObmeLor.Core.Columns<ManufacturingLostTime> DefineColumns()
        {
            // Lookup results carry only ID, Code and Description, leaving out Active, Activity and
            // Sequence.
            return ObmeLor.Core.Columns
                .None<ManufacturingLostTime>()
                .Add(new System.Linq.Expressions.Expression<System.Func<ManufacturingLostTime, object?>>[]
                {
                    x => x.ID, 
                    x => x.Code,
                    x => x.Description
                });
        }

        public override ObmeLor.Core.Filter<ManufacturingLostTime>? DefineFilter()
        {
            return ObmeLor.Core.Filter<ManufacturingLostTime>.Where(x => x.Active).IsEqualTo(true);
        }

        public override ObmeLor.Core.SortOrder<ManufacturingLostTime>? DefineSortOrder()
        {
            // Sorting is by Sequence alone, so no further order is given here for reasons that
            // share a Sequence value.
            return new ObmeLor.Core.SortOrder<ManufacturingLostTime>(x => x.Sequence, ObmeLor.Core.SortDirection.Ascending);
        }
    }
}
