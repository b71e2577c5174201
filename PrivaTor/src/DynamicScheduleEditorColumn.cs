/*
 * An image column that shows a clock icon, faded when the row's entity has no active schedules.
 * Clicking reloads the full entity by ID and opens ScheduleForm for it. Its filter splits rows on
 * ActiveSchedules being greater than zero.
 */
using System.Windows.Media;
using System.Windows;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

using Selnoto.Classes;
using PRS.Shared;

namespace PrivaTor;

internal class DynamicScheduleEditorColumn<T> : DynamicImageColumn
    where T: Entity, IPersistent, IRemotable, ISchedulable, new()
{
    private readonly ImageSource bitmap_disabled = PRS.Shared.Lucide.clock.Fade(.5f);
    private readonly ImageSource bitmap_enabled = PRS.Shared.Lucide.clock;
    private readonly ImageSource bitmap_header = PRS.Shared.Lucide.clock;

    public DynamicScheduleEditorColumn()
        : base(r => null)
    {
        Image = ScheduleImage;
        Action = EditSchedule;

        GetFilter = () => new StaticColumnFilter<bool>(ActiveSchedules, new Tuple<string, bool>("Active Schedules", true), new Tuple<string, bool>("No/Inactive Schedules", false));
    }

    private bool ActiveSchedules(CoreRow row)
    {
        return row.Get<T, int>(x => x.ActiveSchedules) > 0;
    }

    private ImageSource ScheduleImage(CoreRow row)
    {
        if (row is null)
            return bitmap_header;

        if (row.Get<T, int>(x => x.ActiveSchedules) == 0)
            return bitmap_disabled;
        return bitmap_enabled;
    }

    private bool EditSchedule(CoreRow row)
    {
        if (row is null)
            return false;

        var ID = row.Get<T, Guid>(x => x.ID);

        var client = new Client<T>();
        // The row holds only grid columns, so the whole entity is loaded by ID. If none is found,
        // the error is logged, a message is shown and the method returns false.
        var obj = client.Load(Filter<T>.Where(x => x.ID).IsEqualTo(ID)).FirstOrDefault();
        if (obj == null) {
            Logger.Send(LogType.Error, "", $"{typeof(T)} with ID {ID} does not exist!");
            MessageBox.Show("Error opening schedule.");
            return false;
        }
        
        var schedule = new ScheduleForm(obj);
        schedule.ShowDialog();
        // Returns true once the dialog closes, whatever was done in it.
        return true;
    }
}
