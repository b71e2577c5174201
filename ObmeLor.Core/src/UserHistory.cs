/*
 * Stores one persisted row per user and entity name, with a date and Read and Write counts. Each
 * property setter ignores a value equal to the current one and otherwise calls OnPropertyChanged
 * with the old and new values. The UserTracking attribute names User as its type.
 */
using System;

namespace ObmeLor.Core
{
    [UserTracking(typeof(User))]
    public class UserHistory : Entity, IPersistent, IRemotable, ILicense<CoreLicense>
    {
        /// <summary>
        /// A plain public field, so assigning it goes through no setter and raises no change
        /// notification.
        /// </summary>
        public Guid UserID;

        private string entity;

        public String Entity
        {
            get { return entity; }
            set
            {
                // Ordinal comparison: a change in letter case alone is still reported, and
                // assigning null over null is ignored.
                if (string.Equals(entity, value, StringComparison.Ordinal))
                {
                    return;
                }

                var oldEntity = Entity;
                entity = value;
                var newEntity = Entity;
                OnPropertyChanged("Entity", oldEntity, newEntity);
            }
        }

        private System.DateTime date;

        public System.DateTime Date
        {
            get { return date; }
            set
            {
                // DateTime.Equals compares ticks only, so a value that differs only in its Kind is
                // not stored.
                if (System.DateTime.Equals(date, value))
                {
                    return;
                }

                var oldDate = Date;
                date = value;
                var newDate = Date;
                OnPropertyChanged("Date", oldDate, newDate);
            }
        }

        int read;

        public int Read
        {
            get { return read; }
            set
            {
                // The same early-return check is used for Write, so repeated writes of an equal
                // count raise no notification.
                if (read == value)
                {
                    return;
                }

                var oldRead = Read;
                read = value;
                var newRead = Read;
                OnPropertyChanged("Read", oldRead, newRead);
            }
        }

        int write;

        public int Write
        {
            get { return write; }
            set
            {
                if (write == value)
                {
                    return;
                }

                var oldWrite = Write;
                write = value;
                var newWrite = Write;
                OnPropertyChanged("Write", oldWrite, newWrite);
            }
        }
    }
}
