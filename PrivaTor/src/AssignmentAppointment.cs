/*
 * Wraps an assignment record as an editable calendar appointment, reading and writing either its
 * booked or its actual times according to the appointment type chosen at construction. Edits made
 * through the calendar go straight into the model and are announced through OnUpdate. Changes that
 * arrive from the model go the other way: a weak PropertyChanged subscription maps each changed
 * property name to the appointment properties it affects. Those properties are then rebuilt and
 * re-announced, so the subject, notes, colours and icon follow the record.
 */
using Selnoto.Classes;

using ObmeLor.Core;

using PRS.Shared;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace PrivaTor
{
    public class AssignmentAppointment : CalendarAppointment<Assignment>
    {

        /// <summary>
        /// Fixed at construction; selects which pair of model times StartTime and EndTime read and
        /// write.
        /// </summary>
        public CalendarAssignmentType AssignmentType { get; }
        public override TimeSpan StartTime
        {
            // Booked and Actual read their own times; any other type falls back to the model's
            // effective start.
            get => AssignmentType switch
            {
                CalendarAssignmentType.Booked => Model.Booked.Start,
                CalendarAssignmentType.Actual => Model.Actual.Start,
                _ => Model.EffectiveStartTime(),
            };

            set
            {
                switch (AssignmentType)
                {
                    // Automatic shares the Actual branch, so dragging an automatic appointment
                    // writes the actual times and leaves the booked ones as they were.
                    case CalendarAssignmentType.Automatic:
                    case CalendarAssignmentType.Actual:
                        Model.Actual.Start = value;
                        break;
                    case CalendarAssignmentType.Booked:
                        Model.Booked.Start = value;
                        break;
                }
                // Raised even when the type matched no case and nothing was written.
                OnUpdate?.Invoke();
            }
        }
        public override TimeSpan EndTime
        {
            get => AssignmentType switch
            {
                CalendarAssignmentType.Booked => Model.Booked.Finish,
                CalendarAssignmentType.Actual => Model.Actual.Finish,
                _ => Model.EffectiveFinishTime(),
            };

            set
            {
                switch (AssignmentType)
                {
                    case CalendarAssignmentType.Automatic:
                    case CalendarAssignmentType.Actual:
                        Model.Actual.Finish = value;
                        break;
                    case CalendarAssignmentType.Booked:
                        Model.Booked.Finish = value;
                        break;
                }
                OnUpdate?.Invoke();
            }
        }
        /// <summary>
        /// Assignments can always be moved or resized, unlike the leave and timesheet appointments,
        /// which return false.
        /// </summary>
        public override bool CanAdjust => true;

        public override DateTime Date
        {
            get => Model.Date;
            set
            {
                Model.Date = value;
                OnUpdate?.Invoke();
            }
        }

        public override Employee Employee
        {
            get => base.Employee;
            set
            {
                base.Employee = value;
                // Keeps the model's employee link in step with the assigned employee; a null
                // employee stores Guid.Empty.
                Model.Employee.ID = value?.ID ?? Guid.Empty;
                OnUpdate?.Invoke();
            }
        }

        /// <summary>
        /// Raised after each calendar-side edit of the times, date or employee, but not for changes
        /// coming from the model.
        /// </summary>
        public event Action OnUpdate;

        public AssignmentAppointment(Assignment model, Employee employee, CalendarAssignmentType type) : base(model, employee, x => x.Activity.Color)
        {
            AssignmentType = type;

            Notes = Model.Description;
            Subject = GetSubject();
            Image = GetImage();

            // The weak subscription lets this appointment be collected even while the model it
            // listens to stays alive.
            WeakEventManager<Assignment, PropertyChangedEventArgs>.AddHandler(
                model,
                nameof(Assignment.PropertyChanged),
                Assignment_Changed
            );
        }

        /// <summary>
        /// Joins the parts with spaces, for example number 12, job J100, ITP code A, title "Fit
        /// out" gives "12 J100-A Fit out". A null title still adds an empty part, which leaves a
        /// trailing space.
        /// </summary>
        private string GetSubject()
        {
            List<string> parts = [Model.Number.ToString()];
            if (Model.Job.ID != Guid.Empty)
            {
                // The ITP code is only appended when a job is linked, so an ITP without a job
                // never shows.
                parts.Add(
                    Model.ITP.ID != Guid.Empty ?
                        $"{Model.Job.JobNumber}-{Model.ITP.Code}" :
                        Model.Job.JobNumber ?? ""
                );
            }
            if (Model.Task.ID != Guid.Empty)
            {
                parts.Add($"Task {Model.Task.Number}");
            }
            if (Model.Meeting.Link.ID != Guid.Empty)
            {
                parts.Add($"Mtg {Model.Meeting.Link.Number}");
            }
            parts.Add(Model.Title ?? "");

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Picks one icon per flag that is set, then merges them into a single image; a null merge
        /// result leaves the appointment with no image.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage GetImage()
        {
            List<string> images = [];
            if (!Model.Completed.IsEmpty())
            {
                images.Add("pack://application:,,,/PRS.Shared;component/Resources/lucide/check-circle.svg");
            }
            if (Model.Delivery.ID != Guid.Empty)
            {
                images.Add("pack://application:,,,/PRS.Shared;component/Resources/lucide/package.svg");
            }
            if (Model.Meeting.Link.ID != Guid.Empty)
            {
                images.Add("pack://application:,,,/PRS.Shared;component/Resources/lucide/users.svg");
            }

            var bitmap = ObmeLor.WPF.ImageUtils.MergeBitmaps(images, 10);

            return bitmap is null ? null : ObmeLor.WPF.ImageUtils.AsBitmapImage(bitmap, true);
        }

        /// <summary>
        /// Raised only when the model's employee link changes from the model side, not when
        /// Employee is set here.
        /// </summary>
        public event EventHandler<EventArgs> EmployeeChanged;

        /// <summary>
        /// Dotted property paths whose change alters the text built by GetSubject.
        /// </summary>
        private static readonly Column<Assignment>[] SubjectColumns = [
            new (x => x.Number),
            new (x => x.Job.JobNumber),
            new (x => x.ITP.Code),
            new (x => x.Task.Number),
            new (x => x.Meeting.Link.Number),
            new (x => x.Title)
        ];

        private static readonly Column<Assignment>[] ImageColumns = [
            new (x => x.Completed),
            new (x => x.Delivery.ID),
            new (x => x.Meeting.Link.ID)
        ];

        private static readonly Column<Assignment>[] StartColumns = [
            new (x => x.Booked.Start),
            new (x => x.Actual.Start)
        ];

        private static readonly Column<Assignment>[] FinishColumns = [
            new (x => x.Booked.Finish),
            new (x => x.Actual.Finish)
        ];

        /// <summary>
        /// Runs three independent checks, so one change can refresh both a time or date and the
        /// subject or icon. Within each chain only the first match applies.
        /// </summary>
        private void Assignment_Changed(object sender, PropertyChangedEventArgs e)
        {
            // Update properties with changed database values
            if (StartColumns.Any(x => x.Property == e.PropertyName))
                OnPropertyChanged("StartTime");
            else if (FinishColumns.Any(x => x.Property == e.PropertyName))
                OnPropertyChanged("EndTime");
            else if (e.PropertyName == nameof(Assignment.Date))
                OnPropertyChanged("Date");
            else if (e.PropertyName == "Employee.ID")
                EmployeeChanged?.Invoke(this, EventArgs.Empty);


            if (SubjectColumns.Any(x => x.Property == e.PropertyName))
            {
                Subject = GetSubject();
                OnPropertyChanged("Subject");
            }
            else if (e.PropertyName == nameof(Assignment.Description))
            {
                Notes = Model.Description;
                OnPropertyChanged("Notes");
            }
            else if (e.PropertyName == "Activity.Color")
            {
                // UpdateColour raises no notifications itself, so both brushes are announced here.
                UpdateColour();
                OnPropertyChanged("Background");
                OnPropertyChanged("Foreground");
            }

            // Meeting.Link.ID refreshes the icon but not the subject, because the subject uses
            // Meeting.Link.Number instead.
            if (ImageColumns.Any(x => x.Property == e.PropertyName))
            {
                Image = GetImage();
                OnPropertyChanged("Image");
            }

        }
    }
}
