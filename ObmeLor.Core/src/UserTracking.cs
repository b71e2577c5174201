/*
 * Keeps one user's activity counts for a record, in twenty-four hourly buckets plus a running
 * total, kept separately for read actions and for write actions. Increment is the only method. It
 * picks the read group or the write group from the action, then picks a bucket from the hour of
 * the time it is given, and raises that bucket and the group's total by one. It does this through
 * the public property setters, not the fields. Every setter here follows the same
 * guard-then-notify pattern, so each count change made by Increment is passed to OnPropertyChanged
 * with its old and new values. The User link is not a plain field read; it goes through
 * InitializeField, which is given the backing field by reference and the property name.
 */
using System;

namespace ObmeLor.Core;

/// <summary>
/// The attribute is applied with false to this class itself. What it changes depends on code that
/// reads the attribute, not on anything in this class.
/// </summary>
[UserTracking(false)]
public class UserTracking: Entity, IRemotable, IPersistent, ILicense<CoreLicense>
{

    /// <summary>
    /// Backing field for User. It is never assigned directly in this class; the getter hands it by
    /// reference to InitializeField on every read.
    /// </summary>
    private UserLink _user;
    /// <summary>
    /// The relationship is tagged with DeleteAction.Cascade. That tag is the only place in this
    /// class that says how deleting this record relates to the linked user.
    /// </summary>
    [EntityRelationship(DeleteAction.Cascade)]
    public UserLink User => InitializeField(ref _user, nameof(User));

    /// <summary>
    /// Backing field for Date. Increment neither reads nor writes it, so the time passed to
    /// Increment can differ from the stored Date.
    /// </summary>
    private DateTime _date;
    /// <summary>
    /// DateTime.Equals compares ticks only and ignores Kind. Setting the same instant with a
    /// different Kind therefore returns early: the stored Kind stays as it was and no change is
    /// reported.
    /// </summary>
    public DateTime Date { set { if (DateTime.Equals(_date, value)) return; var before = _date; _date = value; OnPropertyChanged(nameof(Date), before, value); } get => _date; }

    /// <summary>
    /// Backing field for Type. Like Date, it plays no part in Increment.
    /// </summary>
    private string _type;
    /// <summary>
    /// The comparison is ordinal, so it is case-sensitive: "read" replacing "Read" counts as a
    /// change and is reported. Two nulls compare equal, so setting null over null reports nothing.
    /// </summary>
    public string Type { set { if (string.Equals(_type, value, StringComparison.Ordinal)) return; var before = _type; _type = value; OnPropertyChanged(nameof(Type), before, value); } get => _type; }

    /// <summary>
    /// Read buckets, one per hour of the day, named Hour00Read through Hour23Read. Each setter
    /// skips equal values, saves the old value in before, stores the new one, and then reports
    /// name, before and value. Because the store happens first, code reacting to OnPropertyChanged
    /// already sees the new count.
    /// </summary>
    private int _hour00Read;
    public int Hour00Read { set { if (_hour00Read == value) return; var before = _hour00Read; _hour00Read = value; OnPropertyChanged(nameof(Hour00Read), before, value); } get => _hour00Read; }
    private int _hour01Read;
    public int Hour01Read { set { if (_hour01Read == value) return; var before = _hour01Read; _hour01Read = value; OnPropertyChanged(nameof(Hour01Read), before, value); } get => _hour01Read; }
    private int _hour02Read;
    public int Hour02Read { set { if (_hour02Read == value) return; var before = _hour02Read; _hour02Read = value; OnPropertyChanged(nameof(Hour02Read), before, value); } get => _hour02Read; }
    private int _hour03Read;
    public int Hour03Read { set { if (_hour03Read == value) return; var before = _hour03Read; _hour03Read = value; OnPropertyChanged(nameof(Hour03Read), before, value); } get => _hour03Read; }
    private int _hour04Read;
    public int Hour04Read { set { if (_hour04Read == value) return; var before = _hour04Read; _hour04Read = value; OnPropertyChanged(nameof(Hour04Read), before, value); } get => _hour04Read; }
    private int _hour05Read;
    public int Hour05Read { set { if (_hour05Read == value) return; var before = _hour05Read; _hour05Read = value; OnPropertyChanged(nameof(Hour05Read), before, value); } get => _hour05Read; }
    private int _hour06Read;
    public int Hour06Read { set { if (_hour06Read == value) return; var before = _hour06Read; _hour06Read = value; OnPropertyChanged(nameof(Hour06Read), before, value); } get => _hour06Read; }
    private int _hour07Read;
    public int Hour07Read { set { if (_hour07Read == value) return; var before = _hour07Read; _hour07Read = value; OnPropertyChanged(nameof(Hour07Read), before, value); } get => _hour07Read; }
    private int _hour08Read;
    public int Hour08Read { set { if (_hour08Read == value) return; var before = _hour08Read; _hour08Read = value; OnPropertyChanged(nameof(Hour08Read), before, value); } get => _hour08Read; }
    private int _hour09Read;
    public int Hour09Read { set { if (_hour09Read == value) return; var before = _hour09Read; _hour09Read = value; OnPropertyChanged(nameof(Hour09Read), before, value); } get => _hour09Read; }
    private int _hour10Read;
    public int Hour10Read { set { if (_hour10Read == value) return; var before = _hour10Read; _hour10Read = value; OnPropertyChanged(nameof(Hour10Read), before, value); } get => _hour10Read; }
    private int _hour11Read;
    public int Hour11Read { set { if (_hour11Read == value) return; var before = _hour11Read; _hour11Read = value; OnPropertyChanged(nameof(Hour11Read), before, value); } get => _hour11Read; }
    private int _hour12Read;
    public int Hour12Read { set { if (_hour12Read == value) return; var before = _hour12Read; _hour12Read = value; OnPropertyChanged(nameof(Hour12Read), before, value); } get => _hour12Read; }
    private int _hour13Read;
    public int Hour13Read { set { if (_hour13Read == value) return; var before = _hour13Read; _hour13Read = value; OnPropertyChanged(nameof(Hour13Read), before, value); } get => _hour13Read; }
    private int _hour14Read;
    public int Hour14Read { set { if (_hour14Read == value) return; var before = _hour14Read; _hour14Read = value; OnPropertyChanged(nameof(Hour14Read), before, value); } get => _hour14Read; }
    private int _hour15Read;
    public int Hour15Read { set { if (_hour15Read == value) return; var before = _hour15Read; _hour15Read = value; OnPropertyChanged(nameof(Hour15Read), before, value); } get => _hour15Read; }
    private int _hour16Read;
    public int Hour16Read { set { if (_hour16Read == value) return; var before = _hour16Read; _hour16Read = value; OnPropertyChanged(nameof(Hour16Read), before, value); } get => _hour16Read; }
    private int _hour17Read;
    public int Hour17Read { set { if (_hour17Read == value) return; var before = _hour17Read; _hour17Read = value; OnPropertyChanged(nameof(Hour17Read), before, value); } get => _hour17Read; }
    private int _hour18Read;
    public int Hour18Read { set { if (_hour18Read == value) return; var before = _hour18Read; _hour18Read = value; OnPropertyChanged(nameof(Hour18Read), before, value); } get => _hour18Read; }
    private int _hour19Read;
    public int Hour19Read { set { if (_hour19Read == value) return; var before = _hour19Read; _hour19Read = value; OnPropertyChanged(nameof(Hour19Read), before, value); } get => _hour19Read; }
    private int _hour20Read;
    public int Hour20Read { set { if (_hour20Read == value) return; var before = _hour20Read; _hour20Read = value; OnPropertyChanged(nameof(Hour20Read), before, value); } get => _hour20Read; }
    private int _hour21Read;
    public int Hour21Read { set { if (_hour21Read == value) return; var before = _hour21Read; _hour21Read = value; OnPropertyChanged(nameof(Hour21Read), before, value); } get => _hour21Read; }
    private int _hour22Read;
    public int Hour22Read { set { if (_hour22Read == value) return; var before = _hour22Read; _hour22Read = value; OnPropertyChanged(nameof(Hour22Read), before, value); } get => _hour22Read; }
    private int _hour23Read;
    public int Hour23Read { set { if (_hour23Read == value) return; var before = _hour23Read; _hour23Read = value; OnPropertyChanged(nameof(Hour23Read), before, value); } get => _hour23Read; }
    /// <summary>
    /// Running count of reads. Increment raises it once per read, next to one hourly bucket.
    /// Increment keeps it equal to the sum of Hour00Read through Hour23Read. The public setters can
    /// still change the buckets or this total on their own, and then the sum and the total no
    /// longer match.
    /// </summary>
    private int _totalRead;
    public int TotalRead { set { if (_totalRead == value) return; var before = _totalRead; _totalRead = value; OnPropertyChanged(nameof(TotalRead), before, value); } get => _totalRead; }

    /// <summary>
    /// Write buckets, Hour00Write through Hour23Write. They mirror the read buckets and use the
    /// same setter pattern.
    /// </summary>
    private int _hour00Write;
    public int Hour00Write { set { if (_hour00Write == value) return; var before = _hour00Write; _hour00Write = value; OnPropertyChanged(nameof(Hour00Write), before, value); } get => _hour00Write; }
    private int _hour01Write;
    public int Hour01Write { set { if (_hour01Write == value) return; var before = _hour01Write; _hour01Write = value; OnPropertyChanged(nameof(Hour01Write), before, value); } get => _hour01Write; }
    private int _hour02Write;
    public int Hour02Write { set { if (_hour02Write == value) return; var before = _hour02Write; _hour02Write = value; OnPropertyChanged(nameof(Hour02Write), before, value); } get => _hour02Write; }
    private int _hour03Write;
    public int Hour03Write { set { if (_hour03Write == value) return; var before = _hour03Write; _hour03Write = value; OnPropertyChanged(nameof(Hour03Write), before, value); } get => _hour03Write; }
    private int _hour04Write;
    public int Hour04Write { set { if (_hour04Write == value) return; var before = _hour04Write; _hour04Write = value; OnPropertyChanged(nameof(Hour04Write), before, value); } get => _hour04Write; }
    private int _hour05Write;
    public int Hour05Write { set { if (_hour05Write == value) return; var before = _hour05Write; _hour05Write = value; OnPropertyChanged(nameof(Hour05Write), before, value); } get => _hour05Write; }
    private int _hour06Write;
    public int Hour06Write { set { if (_hour06Write == value) return; var before = _hour06Write; _hour06Write = value; OnPropertyChanged(nameof(Hour06Write), before, value); } get => _hour06Write; }
    private int _hour07Write;
    public int Hour07Write { set { if (_hour07Write == value) return; var before = _hour07Write; _hour07Write = value; OnPropertyChanged(nameof(Hour07Write), before, value); } get => _hour07Write; }
    private int _hour08Write;
    public int Hour08Write { set { if (_hour08Write == value) return; var before = _hour08Write; _hour08Write = value; OnPropertyChanged(nameof(Hour08Write), before, value); } get => _hour08Write; }
    private int _hour09Write;
    public int Hour09Write { set { if (_hour09Write == value) return; var before = _hour09Write; _hour09Write = value; OnPropertyChanged(nameof(Hour09Write), before, value); } get => _hour09Write; }
    private int _hour10Write;
    public int Hour10Write { set { if (_hour10Write == value) return; var before = _hour10Write; _hour10Write = value; OnPropertyChanged(nameof(Hour10Write), before, value); } get => _hour10Write; }
    private int _hour11Write;
    public int Hour11Write { set { if (_hour11Write == value) return; var before = _hour11Write; _hour11Write = value; OnPropertyChanged(nameof(Hour11Write), before, value); } get => _hour11Write; }
    private int _hour12Write;
    public int Hour12Write { set { if (_hour12Write == value) return; var before = _hour12Write; _hour12Write = value; OnPropertyChanged(nameof(Hour12Write), before, value); } get => _hour12Write; }
    private int _hour13Write;
    public int Hour13Write { set { if (_hour13Write == value) return; var before = _hour13Write; _hour13Write = value; OnPropertyChanged(nameof(Hour13Write), before, value); } get => _hour13Write; }
    private int _hour14Write;
    public int Hour14Write { set { if (_hour14Write == value) return; var before = _hour14Write; _hour14Write = value; OnPropertyChanged(nameof(Hour14Write), before, value); } get => _hour14Write; }
    private int _hour15Write;
    public int Hour15Write { set { if (_hour15Write == value) return; var before = _hour15Write; _hour15Write = value; OnPropertyChanged(nameof(Hour15Write), before, value); } get => _hour15Write; }
    private int _hour16Write;
    public int Hour16Write { set { if (_hour16Write == value) return; var before = _hour16Write; _hour16Write = value; OnPropertyChanged(nameof(Hour16Write), before, value); } get => _hour16Write; }
    private int _hour17Write;
    public int Hour17Write { set { if (_hour17Write == value) return; var before = _hour17Write; _hour17Write = value; OnPropertyChanged(nameof(Hour17Write), before, value); } get => _hour17Write; }
    private int _hour18Write;
    public int Hour18Write { set { if (_hour18Write == value) return; var before = _hour18Write; _hour18Write = value; OnPropertyChanged(nameof(Hour18Write), before, value); } get => _hour18Write; }
    private int _hour19Write;
    public int Hour19Write { set { if (_hour19Write == value) return; var before = _hour19Write; _hour19Write = value; OnPropertyChanged(nameof(Hour19Write), before, value); } get => _hour19Write; }
    private int _hour20Write;
    public int Hour20Write { set { if (_hour20Write == value) return; var before = _hour20Write; _hour20Write = value; OnPropertyChanged(nameof(Hour20Write), before, value); } get => _hour20Write; }
    private int _hour21Write;
    public int Hour21Write { set { if (_hour21Write == value) return; var before = _hour21Write; _hour21Write = value; OnPropertyChanged(nameof(Hour21Write), before, value); } get => _hour21Write; }
    private int _hour22Write;
    public int Hour22Write { set { if (_hour22Write == value) return; var before = _hour22Write; _hour22Write = value; OnPropertyChanged(nameof(Hour22Write), before, value); } get => _hour22Write; }
    private int _hour23Write;
    public int Hour23Write { set { if (_hour23Write == value) return; var before = _hour23Write; _hour23Write = value; OnPropertyChanged(nameof(Hour23Write), before, value); } get => _hour23Write; }
    /// <summary>
    /// Running count of writes. Increment keeps it equal to the sum of the write buckets, as
    /// TotalRead is for reads, unless the setters are used directly.
    /// </summary>
    private int _totalWrite;
    public int TotalWrite { set { if (_totalWrite == value) return; var before = _totalWrite; _totalWrite = value; OnPropertyChanged(nameof(TotalWrite), before, value); } get => _totalWrite; }


    /// <summary>
    /// Records one action at the hour of date. Only date.Hour is used, so minutes, day and Kind
    /// make no difference: 09:00 and 09:59 on any day both land in the 09 bucket. Example:
    /// Increment at 14:30 with Read, when Hour14Read is 3 and TotalRead is 10, leaves them at 4 and
    /// 11. It raises two change notifications, one for Hour14Read and one for TotalRead.
    /// </summary>
    public void Increment(DateTime date, UserTrackingAction action)
    {
        // Only Read and Write are handled. Any other UserTrackingAction value matches no case, so
        // no count changes and nothing is reported.
        switch (action)
        {
            case UserTrackingAction.Read:
                // DateTime.Hour is always 0 to 23, so exactly one of these cases runs. Each ++
                // reads the property, adds one and writes it back through the setter. The new
                // value always differs from the old one, so the equality guard never suppresses
                // the notification.
                switch (date.Hour)
                {
                    case 0: Hour00Read++; break;
                    case 1: Hour01Read++; break;
                    case 2: Hour02Read++; break;
                    case 3: Hour03Read++; break;
                    case 4: Hour04Read++; break;
                    case 5: Hour05Read++; break;
                    case 6: Hour06Read++; break;
                    case 7: Hour07Read++; break;
                    case 8: Hour08Read++; break;
                    case 9: Hour09Read++; break;
                    case 10: Hour10Read++; break;
                    case 11: Hour11Read++; break;
                    case 12: Hour12Read++; break;
                    case 13: Hour13Read++; break;
                    case 14: Hour14Read++; break;
                    case 15: Hour15Read++; break;
                    case 16: Hour16Read++; break;
                    case 17: Hour17Read++; break;
                    case 18: Hour18Read++; break;
                    case 19: Hour19Read++; break;
                    case 20: Hour20Read++; break;
                    case 21: Hour21Read++; break;
                    case 22: Hour22Read++; break;
                    case 23: Hour23Read++; break;
                }
                // The total is raised after the bucket and outside the hour switch. When an event
                // handler runs for the bucket change, it still sees the old total.
                TotalRead += 1;
                break;
            // Same steps as the read branch, applied to the write buckets and TotalWrite.
            case UserTrackingAction.Write:
                // As in the read branch, the hour always picks exactly one of the 24 write
                // buckets.
                switch (date.Hour)
                {
                    case 0: Hour00Write++; break;
                    case 1: Hour01Write++; break;
                    case 2: Hour02Write++; break;
                    case 3: Hour03Write++; break;
                    case 4: Hour04Write++; break;
                    case 5: Hour05Write++; break;
                    case 6: Hour06Write++; break;
                    case 7: Hour07Write++; break;
                    case 8: Hour08Write++; break;
                    case 9: Hour09Write++; break;
                    case 10: Hour10Write++; break;
                    case 11: Hour11Write++; break;
                    case 12: Hour12Write++; break;
                    case 13: Hour13Write++; break;
                    case 14: Hour14Write++; break;
                    case 15: Hour15Write++; break;
                    case 16: Hour16Write++; break;
                    case 17: Hour17Write++; break;
                    case 18: Hour18Write++; break;
                    case 19: Hour19Write++; break;
                    case 20: Hour20Write++; break;
                    case 21: Hour21Write++; break;
                    case 22: Hour22Write++; break;
                    case 23: Hour23Write++; break;
                }
                // Raised after the hourly write bucket, so in each write call its notification
                // comes second, matching the order in the read branch.
                TotalWrite += 1;
                break;
        }
    }
    
}
