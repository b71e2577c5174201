/*
 * Defines a persisted, remotable activity record with a unique code, description, colour, leave
 * and default flags, a payroll ID, a cost-centre link, an invoicing charge and a managed problem.
 * Every property follows one pattern. The getter reads its backing field through GetValue. The
 * setter acts only when the new value differs from the field: it captures the old value, stores
 * the new one through SetValue and raises OnPropertyChanged with the property name and the old and
 * new values. Because the class implements IProblems<ManagedProblem>,
 * ManagedProblemSummaryUnionGenerator can add it as a source table.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(User))]
    public class Activity : Entity, IRemotable, IPersistent, IProblems<ManagedProblem>, IIssues
    {
        /// <summary>
        /// The property reaches this backing field through GetValue and SetValue rather than by
        /// direct reads and writes.
        /// </summary>
        private string _Code;
        [EditorSequence(1)]
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        public string Code 
        {
            get
            {
                return GetValue(ref _Code);
            }
            set
            {
                // The guard compares the raw field, so assigning the same code again stores
                // nothing and raises no change notification.
                if (_Code != value)
                {
                    // The old value is read before SetValue so that the notification can carry
                    // both the previous and the new code.
                    var _oldValue = Code;
                    SetValue(ref _Code, value);
                    OnPropertyChanged("Code", _oldValue, Code);
                }
            }
        }
        private string _Description;
        [EditorSequence(2)]
        public string Description 
        {
            get
            {
                return GetValue(ref _Description);
            }
            set
            {
                if (_Description != value)
                {
                    var _oldValue = Description;
                    SetValue(ref _Description, value);
                    OnPropertyChanged("Description", _oldValue, Description);
                }
            }
        }
        private string _Color;
        [EditorSequence(3)]
        [ColorEditor]
        public string Color 
        {
            get
            {
                return GetValue(ref _Color);
            }
            set
            {
                if (_Color != value)
                {
                    var _oldValue = Color;
                    SetValue(ref _Color, value);
                    OnPropertyChanged("Color", _oldValue, Color);
                }
            }
        }
        private bool _IsLeave;
        [EditorSequence(4)]
        public bool IsLeave 
        {
            get
            {
                return GetValue(ref _IsLeave);
            }
            set
            {
                if (_IsLeave != value)
                {
                    var _oldValue = IsLeave;
                    SetValue(ref _IsLeave, value);
                    OnPropertyChanged("IsLeave", _oldValue, IsLeave);
                }
            }
        }
        private bool _IsDefault;
        [EditorSequence(5)]
        public bool IsDefault 
        {
            get
            {
                return GetValue(ref _IsDefault);
            }
            set
            {
                if (_IsDefault != value)
                {
                    var _oldValue = IsDefault;
                    SetValue(ref _IsDefault, value);
                    OnPropertyChanged("IsDefault", _oldValue, IsDefault);
                }
            }
        }
        private bool _IsJobActity;
        [EditorSequence(6)]
        public bool IsJobActity 
        {
            get
            {
                return GetValue(ref _IsJobActity);
            }
            set
            {
                if (_IsJobActity != value)
                {
                    var _oldValue = IsJobActity;
                    SetValue(ref _IsJobActity, value);
                    OnPropertyChanged("IsJobActity", _oldValue, IsJobActity);
                }
            }
        }
        private string _PayrollID;
        [EditorSequence(8)]
        [CodeEditor(Editable = Editable.Enabled)]
        public string PayrollID
        {
            get
            {
                return GetValue(ref _PayrollID);
            }
            set
            {
                if (_PayrollID != value)
                {
                    var _oldValue = PayrollID;
                    SetValue(ref _PayrollID, value);
                    OnPropertyChanged("PayrollID", _oldValue, PayrollID);
                }
            }
        }

        private CostCentreLink _CostCentre;

        [EditorSequence(9)]
        public CostCentreLink CostCentre
        {
            get
            {
                return GetValue(ref _CostCentre);
            }
            set
            {
                if (_CostCentre != value)
                {
                    var _oldValue = CostCentre;
                    SetValue(ref _CostCentre, value);
                    OnPropertyChanged("CostCentre", _oldValue, CostCentre);
                }
            }
        }

        private ActivityCharge _Charge;

        /// <summary>
        /// This overload of EditorSequence takes a group name, so Charge gets position 1 under
        /// "Invoicing" rather than a place among the numbered main fields.
        /// </summary>
        [EditorSequence("Invoicing", 1)]
        public ActivityCharge Charge
        {
            get
            {
                return GetValue(ref _Charge);
            }
            set
            {
                if (_Charge != value)
                {
                    var _oldValue = Charge;
                    SetValue(ref _Charge, value);
                    OnPropertyChanged("Charge", _oldValue, Charge);
                }
            }
        }
        private bool _DefaultLeaveType;
        /// <summary>
        /// Obsolete without the error flag only produces a compiler warning, so existing code that
        /// reads or writes DefaultLeaveType still builds.
        /// </summary>
        [Obsolete("Replaced with IsLeave / IsDefault")]
        [NullEditor]
        public bool DefaultLeaveType 
        {
            get
            {
                return GetValue(ref _DefaultLeaveType);
            }
            set
            {
                if (_DefaultLeaveType != value)
                {
                    var _oldValue = DefaultLeaveType;
                    SetValue(ref _DefaultLeaveType, value);
                    OnPropertyChanged("DefaultLeaveType", _oldValue, DefaultLeaveType);
                }
            }
        }

        /// <summary>
        /// Formats the record as code, colon, description; for example, Code "LV" and Description
        /// "Annual leave" give "LV: Annual leave". A null Code is formatted as an empty string,
        /// giving ": Annual leave".
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0}: {1}", Code, Description);
        }

        private string _Issues;
        /// <summary>
        /// Passing true to Obsolete turns any use of Issues from other code into a compile error,
        /// so new code has to go through Problem instead.
        /// </summary>
        [Obsolete("Replaced with Problem", true)]
        [NullEditor]
        public string Issues
        {
            get => GetValue(ref _Issues);
            set
            {
                if (_Issues != value)
                {
                    var _oldValue = Issues;
                    SetValue(ref _Issues, value);
                    OnPropertyChanged("Issues", _oldValue, Issues);
                }
            }
        }

        /// <summary>
        /// The union generator filters on this value. An activity shows in the problem summary only
        /// while Problem.Notes is not null and Problem.Resolved still equals DateTime.MinValue.
        /// </summary>
        private ManagedProblem _Problem;
        [EditorSequence("Issues", 1)]
        public ManagedProblem Problem
        {
            get => GetValue(ref _Problem);
            set
            {
                if (_Problem != value)
                {
                    var _oldValue = Problem;
                    SetValue(ref _Problem, value);
                    OnPropertyChanged("Problem", _oldValue, Problem);
                }
            }
        }
    }
}
