/*
 * Records a user's activity in one module: which user, the module name, a date, time spent active
 * and idle, and counts of clicks and key presses. The UserTracking(false) attribute is applied to
 * this entity, and it is tied to CoreLicense through ILicense. Each getter reads through GetValue,
 * and each setter returns early when the value is unchanged, otherwise stores with SetValue and
 * raises OnPropertyChanged with the old and new values, so only real changes produce
 * notifications.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(false)]
    public class ModuleTracking : Entity, IRemotable, IPersistent, ILicense<CoreLicense>
    {
        private UserLink user;
        public UserLink User
        {
            get
            {
                return GetValue(typeof(UserLink), ref user, "User");
            }
            set
            {
                var x = this;
                // object.Equals handles null on either side: two nulls count as equal, and
                // otherwise the link's own Equals decides.
                if (object.Equals(user, value))
                {
                    return;
                }
                var ov = x.User;
                SetValue(typeof(UserLink), ref user, "User", value);
                var nv = x.User;
                this.OnPropertyChanged("User", ov, nv);
            }
        }

        private string module;
        public string Module
        {
            get
            {
                return GetValue(typeof(string), ref module, "Module");
            }
            set
            {
                var x = this;
                // Ordinal comparison is case-sensitive, so renaming a module only by letter case
                // is recorded as a change.
                if (string.Equals(module, value, StringComparison.Ordinal))
                {
                    return;
                }
                var ov = x.Module;
                SetValue(typeof(string), ref module, "Module", value);
                var nv = x.Module;
                this.OnPropertyChanged("Module", ov, nv);
            }
        }

        private DateTime date;
        public DateTime Date
        {
            get
            {
                return GetValue(typeof(DateTime), ref date, "Date");
            }
            set
            {
                var x = this;
                // DateTime.Equals compares ticks only and ignores Kind, so the same clock time
                // marked local instead of UTC counts as unchanged and is not stored.
                if (DateTime.Equals(date, value))
                {
                    return;
                }
                var ov = x.Date;
                SetValue(typeof(DateTime), ref date, "Date", value);
                var nv = x.Date;
                this.OnPropertyChanged("Date", ov, nv);
            }
        }

        private TimeSpan activeTime;
        public TimeSpan ActiveTime
        {
            get
            {
                return GetValue(typeof(TimeSpan), ref activeTime, "ActiveTime");
            }
            set
            {
                var x = this;
                // TimeSpan equality is tick-exact; for example 00:05:00 against a value built from
                // 300 seconds is equal and skips the update.
                if (TimeSpan.Equals(activeTime, value))
                {
                    return;
                }
                var ov = x.ActiveTime;
                SetValue(typeof(TimeSpan), ref activeTime, "ActiveTime", value);
                var nv = x.ActiveTime;
                this.OnPropertyChanged("ActiveTime", ov, nv);
            }
        }

        private TimeSpan idleTime;
        public TimeSpan IdleTime
        {
            get
            {
                return GetValue(typeof(TimeSpan), ref idleTime, "IdleTime");
            }
            set
            {
                var x = this;
                if (TimeSpan.Equals(idleTime, value))
                {
                    return;
                }
                var ov = x.IdleTime;
                SetValue(typeof(TimeSpan), ref idleTime, "IdleTime", value);
                var nv = x.IdleTime;
                this.OnPropertyChanged("IdleTime", ov, nv);
            }
        }

        private int clicks;
        public int Clicks
        {
            get
            {
                return GetValue(typeof(int), ref clicks, "Clicks");
            }
            set
            {
                var x = this;
                // Clicks and Keys are plain counters with no range check here, so any integer,
                // negatives included, is stored.
                if (clicks == value)
                {
                    return;
                }
                var ov = x.Clicks;
                SetValue(typeof(int), ref clicks, "Clicks", value);
                var nv = x.Clicks;
                this.OnPropertyChanged("Clicks", ov, nv);
            }
        }

        private int keys;
        public int Keys
        {
            get
            {
                return GetValue(typeof(int), ref keys, "Keys");
            }
            set
            {
                var x = this;
                if (keys == value)
                {
                    return;
                }
                var ov = x.Keys;
                SetValue(typeof(int), ref keys, "Keys", value);
                var nv = x.Keys;
                this.OnPropertyChanged("Keys", ov, nv);
            }
        }
    }
}
