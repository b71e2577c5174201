/*
 * Acts as the summary entity that ManagedProblemSummaryUnionGenerator fills, as its AutoEntity
 * attribute names. Each row holds a Type equal to the source type's short name, a Code and
 * Description taken from the source fields or their aliases, and the source row's ManagedProblem.
 * Its properties use the same guarded change notification as the source entities.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    [AutoEntity(typeof(ManagedProblemSummaryUnionGenerator))]
    [UserTracking(typeof(Job))]
    public class Problems : Entity, IRemotable, IPersistent, IManagedProblemSummary
    {
        /// <summary>
        /// Holds values such as "Bill" or "Activity", written by the generator's AddConstant.
        /// </summary>
        private string _Type;
        public string Type
        {
            get => GetValue(ref _Type);
            set
            {
                if (_Type != value)
                {
                    var _oldValue = Type;
                    SetValue(ref _Type, value);
                    OnPropertyChanged("Type", _oldValue, Type);
                }
            }
        }

        private string _Code;
        public string Code
        {
            get => GetValue(ref _Code);
            set
            {
                if (_Code != value)
                {
                    var _oldValue = Code;
                    SetValue(ref _Code, value);
                    OnPropertyChanged("Code", _oldValue, Code);
                }
            }
        }

        private string _Description;
        public string Description
        {
            get => GetValue(ref _Description);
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

        /// <summary>
        /// Comes from the source row. Because every Configure call goes through the filtering
        /// AddTable&lt;T&gt;, Notes is not null and Resolved equals DateTime.MinValue for each row
        /// the generator yields.
        /// </summary>
        private ManagedProblem _Problem;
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
