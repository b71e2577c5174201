/*
 * Describes a roster template entity with a code, a description and an obsolete Roster text field,
 * and supplies an extension that keeps a roster item's Duration in step with its times. When
 * DoPropertyChanged reports a change to one of the six shift time columns, the new TimeSpan stands
 * in for that column and the worked hours of both shifts are recomputed. Other property names and
 * values that are not a TimeSpan leave Duration untouched.
 */
using System;
using System.Collections.Generic;

using ObmeLor.Core;

namespace Selnoto.Classes
{

    [Caption("Employee Roster Template")]
    public class EmployeeRoster : Entity, IRemotable, IPersistent, ILicense<CoreLicense>, IEmployeeRoster
    {

        [EditorSequence(1), UniqueCodeEditor(Visible = Visible.Hide, Editable = Editable.Auto)]
        public string Code
        {
            get { return GetValue<string>("Code"); }
            set
            {
                if (string.Equals(Code, value))
                {
                    return;
                }

                var before = Code;
                SetValue("Code", value);
                OnPropertyChanged("Code", before, Code);
            }
        }

        [EditorSequence(2), TextBoxEditor]
        public string Description
        {
            get { return GetValue<string>("Description"); }
            set
            {
                if (string.Equals(Description, value))
                {
                    return;
                }

                var before = Description;
                SetValue("Description", value);

                OnPropertyChanged("Description", before, Description);
            }
        }

        [NullEditor, Obsolete("Use Template Items instead")]
        public string Roster
        {
            get { return GetValue<string>("Roster"); }
            set
            {
                if (string.Equals(Roster, value))
                {
                    return;
                }

                var before = Roster;
                SetValue("Roster", value);

                OnPropertyChanged("Roster", before, Roster);
            }
        }

        /// <summary>
        /// Starts all three text fields as empty strings instead of null.
        /// </summary>
        public EmployeeRoster()
        {
            Code = "";
            Description = "";
            Roster = "";
        }

    }


    public static class EmployeeRosterExtensions
    {
        /// <summary>
        /// Maps each time column name to a reader on the item. The keys must match the names passed
        /// to DoPropertyChanged exactly, because lookups are case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Func<IEmployeeRosterItem, TimeSpan>> times = new()
        {
            { "Start", x => x.Start },
            { "Finish", x => x.Finish },
            { "Break", x => x.Break },
            { "Start2", x => x.Start2 },
            { "Finish2", x => x.Finish2 },
            { "Break2", x => x.Break2 },
        };

        private static double GetTime(IEmployeeRosterItem item, string column, string name, TimeSpan after)
        {
            // The changed column takes the incoming value instead of reading the item, so the
            // result does not depend on whether the item has stored it yet.
            return string.Equals(column, name) ? after.TotalHours : times[column].Invoke(item).TotalHours;
        }

        private static double RecalculateTimes(IEmployeeRosterItem item, string name, TimeSpan after)
        {
            var start = GetTime(item, "Start", name, after);
            var breakt = GetTime(item, "Break", name, after);
            var finish = GetTime(item, "Finish", name, after);
            var start2 = GetTime(item, "Start2", name, after);
            var break2 = GetTime(item, "Break2", name, after);
            var finish2 = GetTime(item, "Finish2", name, after);
            // Each shift's hours are finish minus start and break, and the two shifts are summed.
            // For example, Start 8:00, Break 0:30 and Finish 17:00 with an all-zero second shift
            // give 17 - 8.5 + 0 - 0 = 8.5.
            return finish - (start + breakt) + finish2 - (start2 + break2);
        }

        public static void DoPropertyChanged(this IEmployeeRosterItem item, string name, object before, object after)
        {
            if (times.ContainsKey(name) && after is TimeSpan ts)
                item.Duration = RecalculateTimes(item, name, ts);
        }
    }
}
