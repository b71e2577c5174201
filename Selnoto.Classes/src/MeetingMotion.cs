/*
 * Models motions raised under a meeting item, the votes cast on them, and the counts of those
 * votes. MeetingMotion belongs to a MeetingItem and holds its text and Outcome, while its For,
 * Against and Abstain fields are each tied by an Aggregate attribute to a MeetingMotionVotes
 * subclass. Those subclasses share one count over MeetingMotionVote records whose Motion.ID equals
 * the motion's ID. Each subclass adds a filter on one Vote value. MeetingMotionLink lets a vote
 * pick its motion, and each vote also names the employee who cast it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq.Expressions;
using System.Xml.Serialization;

using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes
{
    /// <summary>
    /// Base for the three vote tallies: it names the field being aggregated, how votes join to
    /// motions, and the calculation; subclasses add only a Filter.
    /// </summary>
    public abstract class MeetingMotionVotes : CoreAggregate<MeetingMotion, MeetingMotionVote, Guid>
    {
        /// <summary>
        /// Counts are taken over vote IDs, so each MeetingMotionVote record adds one to the count
        /// it matches.
        /// </summary>
        public override Expression<Func<MeetingMotionVote, Guid>> Aggregate => x => x.ID;

        public override Dictionary<Expression<Func<MeetingMotionVote, object>>, Expression<Func<MeetingMotion, object>>> Links
        {
            get
            {
                // A new dictionary is built on every read of Links, so callers never share or
                // change one instance.
                Dictionary<Expression<Func<MeetingMotionVote, object>>, Expression<Func<MeetingMotion, object>>> result =
                    new Dictionary<Expression<Func<MeetingMotionVote, object>>, Expression<Func<MeetingMotion, object>>>();
                // The lambda parameters reuse the type names MeetingMotionVote and MeetingMotion;
                // they join a vote's Motion.ID to the motion's ID.
                result.Add(MeetingMotionVote => MeetingMotionVote.Motion.ID, MeetingMotion => MeetingMotion.ID);
                return result;
            }
        }

        /// <summary>
        /// With Count, a motion with no matching votes gives zero, not an empty value.
        /// </summary>
        public override AggregateCalculation Calculation => AggregateCalculation.Count;
    }

    /// <summary>
    /// Example: a motion with votes For, For and Abstain gets 2 here, 0 from
    /// MeetingMotionVotesAgainst and 1 from MeetingMotionVotesAbstain.
    /// </summary>
    public class MeetingMotionVotesFor : MeetingMotionVotes
    {
        public override Filter<MeetingMotionVote> Filter => Filter<MeetingMotionVote>.Where(x => x.Vote).IsEqualTo(Vote.For);
    }

    public class MeetingMotionVotesAgainst : MeetingMotionVotes
    {
        public override Filter<MeetingMotionVote> Filter => Filter<MeetingMotionVote>.Where(x => x.Vote).IsEqualTo(Vote.Against);
    }

    public class MeetingMotionVotesAbstain : MeetingMotionVotes
    {
        public override Filter<MeetingMotionVote> Filter => Filter<MeetingMotionVote>.Where(x => x.Vote).IsEqualTo(Vote.Abstain);
    }

    [EntitySecurity(typeof(CanView<Meeting>), typeof(CanEdit<Meeting>), typeof(CanEdit<Meeting>))]
    public class MeetingMotion : Entity, IRemotable, IPersistent, ILicense<MeetingLicence>, IMeetingMotion
    { 
        private MeetingItemLink _Item;
        [NullEditor]
        [EntityRelationship(DeleteAction.Block)]
        public MeetingItemLink Item
        {
            get => GetValue(ref _Item);
            set => SetAndNotify(ref _Item, value, () => Item);
        }

        private string _Description;
        /// <summary>
        /// Hidden with a width of 0 in the grid, yet shown under the caption "Motion" and placed
        /// first in editor order.
        /// </summary>
        [MemoEditor(Visible = Visible.Hidden, Width =0)]
        [EditorSequence(1)]
        [Caption("Motion")]
        public string Description
        {
            get => GetValue(ref _Description);
            set => SetAndNotify(ref _Description, value, () => Description);
        }

        /// <summary>
        /// For, Against and Abstain all share sequence 3, after Outcome at 2, and are disabled
        /// because their values come from the aggregates.
        /// </summary>
        private int _For;
        [IntegerEditor(Visible = Visible.Hidden, Editable = Editable.Disabled, Width = 60, Alignment = Alignment.MiddleRight)]
        [Aggregate(typeof(MeetingMotionVotesFor))]
        [EditorSequence(3)]
        public int For
        {
            get => GetValue(ref _For);
            set => SetAndNotify(ref _For, value, () => For);
        }

        private int _Against;
        [IntegerEditor(Visible = Visible.Hidden, Editable = Editable.Disabled, Width = 60, Alignment = Alignment.MiddleRight)]
        [Aggregate(typeof(MeetingMotionVotesAgainst))]
        [EditorSequence(3)]
        public int Against
        {
            get => GetValue(ref _Against);
            set => SetAndNotify(ref _Against, value, () => Against);
        }

        private int _Abstain;
        [IntegerEditor(Visible = Visible.Hidden, Editable = Editable.Disabled, Width = 60, Alignment = Alignment.MiddleRight)]
        [Aggregate(typeof(MeetingMotionVotesAbstain))]
        [EditorSequence(3)]
        public int Abstain
        {
            get => GetValue(ref _Abstain);
            set => SetAndNotify(ref _Abstain, value, () => Abstain);
        }

        /// <summary>
        /// Outcome is the one motion field left editable; it is not computed from the counts in
        /// this code.
        /// </summary>
        private MeetingMotionOutcome _Outcome;
        [EnumLookupEditor(typeof(MeetingMotionOutcome), Visible = Visible.Hidden, Width = 100, Alignment = Alignment.MiddleRight)]
        [EditorSequence(2)]
        public MeetingMotionOutcome Outcome
        {
            get => GetValue(ref _Outcome);
            set => SetAndNotify(ref _Outcome, value, () => Outcome);
        }


    }

    public class MeetingMotionLink : EntityLink<MeetingMotion>, IMeetingMotion
    {
        private Guid _ID;
        /// <summary>
        /// Unlike the other link types' IDs, this one uses a lookup over MeetingMotion, so the
        /// motion for a vote can be chosen from existing records.
        /// </summary>
        [LookupEditor(typeof(MeetingMotion))]
        public override Guid ID
        {
            get => GetValue(ref _ID);
            set => SetAndNotify(ref _ID, value, () => ID);
        }

        private string _Description;
        [MemoEditor(Editable = Editable.Disabled)]
        public string Description
        {
            get => GetValue(ref _Description);
            set => SetAndNotify(ref _Description, value, () => Description);
        }

        private MeetingMotionOutcome _Outcome;
        [EnumLookupEditor(typeof(MeetingMotionOutcome), Editable = Editable.Disabled)]

        public MeetingMotionOutcome Outcome
        {
            get => GetValue(ref _Outcome);
            set => SetAndNotify(ref _Outcome, value, () => Outcome);
        }
    }

    /// <summary>
    /// Tracked against Meeting and using the Meeting permissions, but licensed under CoreLicense,
    /// unlike the other entities here, which use MeetingLicence.
    /// </summary>
    [UserTracking(typeof(Meeting))]
    [EntitySecurity(typeof(CanView<Meeting>), typeof(CanEdit<Meeting>), typeof(CanEdit<Meeting>))]
    public class MeetingMotionVote : Entity, IRemotable, IPersistent, ILicense<CoreLicense>, IMeetingMotionVote
    {
        private MeetingMotionLink _Motion;
        [NullEditor]
        public MeetingMotionLink Motion
        {
            get => GetValue(ref _Motion);
            set => SetAndNotify(ref _Motion, value, () => Motion);
        }

        private EmployeeLink _Employee;

        public EmployeeLink Employee
        {
            get => GetValue(ref _Employee);
            set => SetAndNotify(ref _Employee, value, () => Employee);
        }

        /// <summary>
        /// Each vote is one of the Vote values; only For, Against and Abstain are counted by the
        /// aggregates above.
        /// </summary>
        private Vote _Vote;
        [EnumLookupEditor(typeof(Vote))]

        public Vote Vote
        {
            get => GetValue(ref _Vote);
            set => SetAndNotify(ref _Vote, value, () => Vote);
        }
    }
}
