/*
 * Supports schedules attached to entities: ScheduleOffset pairs an integer offset with a period
 * and writes both to a binary stream, ScheduleOffsetList holds these in a packable list, and
 * ScheduleLink carries a schedule reference with read-only title and rollover fields. Two formula
 * generators compute values over an entity's schedules, joined through DocumentID and ID. Each
 * setter returns early on an equal value, otherwise stores it with SetValue and raises
 * OnPropertyChanged with the old and new values read back through the getter.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

public class ScheduleOffset : BaseObject, IPackable
{
    public ScheduleOffset()
    {
    }

    public ScheduleOffset(int offset, SchedulePeriod period)
    {
        // Assigns the backing fields directly, so construction raises no change notification.
        this.period = period;
        this.offset = offset;
    }

    private SchedulePeriod period;

    [EnumLookupEditor(typeof(SchedulePeriod), Visible = Visible.Hidden)]
    [EditorSequence(1)]
    public SchedulePeriod Period
    {
        get => GetValue(typeof(SchedulePeriod), ref period, "Period");
        set
        {
            var ths = this;
            // An equal value leads to no SetValue call and no notification.
            if (period == value)
            {
                return;
            }

            var ov = ths.Period;
            SetValue(typeof(SchedulePeriod), ref period, "Period", value);
            var nv = ths.Period;
            OnPropertyChanged("Period", ov, nv);
        }
    }

    private int offset;

    [IntegerEditor(Visible = Visible.Hidden)]
    [EditorSequence(2)]
    public int Offset
    {
        get => GetValue(typeof(int), ref offset, "Offset");
        set
        {
            var ths = this;
            if (offset == value)
            {
                return;
            }

            var ov = ths.Offset;
            SetValue(typeof(int), ref offset, "Offset", value);
            var nv = ths.Offset;
            OnPropertyChanged("Offset", ov, nv);
        }
    }

    public void Pack(BinaryWriter writer)
    {
        // The binary layout is the period as a 32-bit integer followed by the offset, eight bytes
        // in all; Unpack must read in this same order.
        writer.Write((int)Period);
        writer.Write(Offset);
    }

    public void Unpack(BinaryReader reader)
    {
        // Assigns through the property setters, so unpacking into an existing object raises a
        // notification for each field that differs.
        Period = (SchedulePeriod)reader.ReadInt32();
        Offset = reader.ReadInt32();
    }
}

public class ScheduleOffsetList : PackableList<ScheduleOffset>
{
    public ScheduleOffsetList()
    {
    }
}

public class ScheduleLink : EntityLink<Schedule>
{
    private Guid id;

    [NullEditor]
    public override Guid ID
    {
        get => GetValue(typeof(Guid), ref id, "ID");
        set
        {
            if (id == value)
            {
                return;
            }

            var ov = ID;
            SetValue(typeof(Guid), ref id, "ID", value);
            OnPropertyChanged("ID", ov, ID);
        }
    }

    private string title;

    [TextBoxEditor(Editable = Editable.Disabled)]
    public string Title
    {
        get => GetValue(typeof(string), ref title, "Title");
        set
        {
            var ths = this;
            // Ordinal comparison is case-sensitive, so changing only the letter case of a title
            // still counts as a change.
            if (string.Equals(title, value, StringComparison.Ordinal))
            {
                return;
            }

            var ov = ths.Title;
            SetValue(typeof(string), ref title, "Title", value);
            var nv = ths.Title;
            OnPropertyChanged("Title", ov, nv);
        }
    }

    private ScheduleRollover rollover;

    [EnumLookupEditor(typeof(ScheduleRollover), Editable = Editable.Disabled)]
    public ScheduleRollover Rollover
    {
        get => GetValue(typeof(ScheduleRollover), ref rollover, "Rollover");
        set
        {
            var ths = this;
            if (rollover == value)
            {
                return;
            }

            var ov = ths.Rollover;
            SetValue(typeof(ScheduleRollover), ref rollover, "Rollover", value);
            var nv = ths.Rollover;
            OnPropertyChanged("Rollover", ov, nv);
        }
    }
}

public class
    ActiveSchedulesFormula<T> : ComplexFormulaGenerator<T, int>
    where T : Entity
{
    public override IComplexFormulaNode<T, int> GetFormula()
    {
        // The null filter means every linked schedule's ID is counted.
        return Count<Schedule, Guid>(
            x => x.Property(sch => sch.ID),
            null
        ).WithLink(
            x => x.DocumentID,
            x => x.ID
        );
    }
}

public class
    NextScheduleFormula<T> : ComplexFormulaGenerator<T, DateTime>
    where T : Entity
{
    public override IComplexFormulaNode<T, DateTime> GetFormula()
    {
        // Takes the minimum DueDate only over schedules whose IncludeInAggregate flag is true,
        // giving the earliest due date among them.
        return Aggregate<Schedule>(
            AggregateCalculation.Minimum,
            x => x.Property(sch => sch.DueDate),
            Filter<Schedule>.Where<bool>(
                x => x.IncludeInAggregate
            ).IsEqualTo(true)
        ).WithLink(
            x => x.DocumentID,
            x => x.ID
        );
    }
}
