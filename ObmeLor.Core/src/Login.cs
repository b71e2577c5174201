/*
 * Records one login as a persisted entity: the linked user, the station text and the time. Both
 * setters skip values equal to the current one and otherwise call OnPropertyChanged with the old
 * and new values, so only real changes are reported. ToString reads the user's Guid and UserID
 * through the lazily built User link.
 */
using System;

namespace ObmeLor.Core
{

    [UserTracking(false)]
    [Unrecoverable]
    public class Login : Entity, IRemotable, IPersistent, ILicense<CoreLicense>
    {
        private UserLink? _user;

        /// <summary>
        /// Built by InitializeField on first access and kept in _user, so later reads return the
        /// same link.
        /// </summary>
        public UserLink User => this.InitializeField(ref _user, nameof(User));

        private String? stationID;

        public String? StationID
        {
            get { return stationID; }
            set
            {
                // Ordinal comparison, so a change in letter case counts as a change; two nulls
                // compare equal.
                if (string.Equals(stationID, value, StringComparison.Ordinal))
                {
                    return;
                }

                var oldStationID = StationID;
                stationID = value;
                var newStationID = StationID;
                OnPropertyChanged("StationID", oldStationID, newStationID);
            }
        }

        private System.DateTime timeStamp;

        public System.DateTime TimeStamp
        {
            get { return timeStamp; }
            set
            {
                // DateTime.Equals compares ticks only, so a new value that differs only in Kind is
                // not stored.
                if (System.DateTime.Equals(timeStamp, value))
                {
                    return;
                }

                var oldTimeStamp = TimeStamp;
                timeStamp = value;
                var newTimeStamp = TimeStamp;
                OnPropertyChanged("TimeStamp", oldTimeStamp, newTimeStamp);
            }
        }

        public override string ToString()
        {
            return $"Login(UserGuid:{User.ID},User:{User.UserID},Station:{StationID},Time:{TimeStamp})";
        }
    }
}
