/*
 * Presents a timesheet as a read-only calendar appointment coloured and labelled by its activity.
 * Once the timesheet has an approval, the displayed times switch from the recorded start and
 * finish to the approved ones. Approval also adds a check icon.
 */
using System;
using System.Collections.Generic;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.WPF;

namespace PrivaTor
{
    public class TimeSheetAppointment : CalendarAppointment<TimeSheet>
    {

        public override TimeSpan StartTime
        {
            // An empty Approved value means the sheet is not yet approved, so the recorded times
            // apply.
            get => Model.Approved.IsEmpty() ? Model.Start : Model.ApprovedStart;
            set { }
        }
        public override TimeSpan EndTime
        {
            get => Model.Approved.IsEmpty() ? Model.Finish : Model.ApprovedFinish;
            set { }
        }
        public override DateTime Date
        {
            get => Model.Date; set { }
        }

        public override bool CanAdjust => false;

        /// <summary>
        /// The colour is always taken from the activity through the base selector.
        /// </summary>
        public TimeSheetAppointment(TimeSheet model, Employee employee, Func<TimeSheetModel, string> color) : base(model, employee, x => x.Activity.Color)
        {
            Notes = Model.Notes;
            Subject = Model.Activity.Description;

            List<string> images = [];

            // Only approval adds an icon; an unapproved sheet merges an empty list, and a null
            // result leaves Image null.
            if (!model.Approved.IsEmpty())
                images.Add("pack://application:,,,/PRS.Shared;component/Resources/lucide/check-circle.svg");

            var bitmap = ImageUtils.MergeBitmaps(images, 10);

            Image = bitmap is null ? null : ImageUtils.AsBitmapImage(bitmap, true);
        }
    }
}
