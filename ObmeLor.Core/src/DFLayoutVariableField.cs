/*
 * Defines a layout variable: a named, described value of a chosen field type whose content comes
 * from an Expressive expression rather than user input. The expression is held as a parsed
 * Expression object but persisted as its source text. Loading therefore rebuilds it, and blank
 * text stands for no expression. Each setter raises a change notification only when the value
 * differs.
 */
using System;
using Expressive;

namespace ObmeLor.Core
{
    public class DFLayoutVariableField : DFLayoutControl
    {

        public DFLayoutVariableField() {
        }

        private string _name;
        [EditorSequence(-999)]
        [CodeEditor()]
        public string Name
        {
            get => _name;
            set
            {
                if (!string.Equals(_name, value, StringComparison.Ordinal))
                {
                    string before = Name;
                    _name = value;
                    string after = Name;
                    OnPropertyChanged(nameof(Name), before, after);
                }
            }
        }

        private string _description;
        [EditorSequence(-998)]
        [TextBoxEditor()]
        public string Description
        {
            get => _description;
            set
            {
                if (!string.Equals(_description, value, StringComparison.Ordinal))
                {
                    string before = Description;
                    _description = value;
                    string after = Description;
                    OnPropertyChanged(nameof(Description), before, after);
                }
            }
        }

        private DFLayoutFieldTypes _type;
        [EditorSequence(-997)]
        [EnumEditor()]
        public DFLayoutFieldTypes Type
        {
            get => _type;
            set
            {
                if (_type != value)
                {
                    DFLayoutFieldTypes before = Type;
                    _type = value;
                    DFLayoutFieldTypes after = Type;
                    OnPropertyChanged(nameof(Type), before, after);
                }
            }
        }

        private Expression _expression;
        [EditorSequence(-996)]
        [ExpressionEditorAttribute()]
        public Expression Expression
        {
            get => _expression;
            set
            {
                if (_expression != value)
                {
                    var before = Expression;
                    _expression = value;
                    var after = Expression;
                    OnPropertyChanged(nameof(Expression), before, after);
                }
            }
        }

        /// <summary>
        /// Passes the renaming to the UpdateName overload that takes the expression. When that
        /// overload reports a change, this method raises the Expression notification itself, with
        /// null as the before value. The property still holds the same object, so its setter would
        /// see no change.
        /// </summary>
        public void UpdateName(string name, string sendTo)
        {
            if(UpdateName(Expression, name, sendTo))
                OnPropertyChanged(nameof(Expression), null, Expression);
        }

        protected override void LoadProperties()
        {
            Name = GetProperty(nameof(Name), "");
            Description = GetProperty(nameof(Description), "");
            // A layout saved without a type reads back as DFLayoutFieldTypes.String.
            Type = GetProperty(nameof(Type), DFLayoutFieldTypes.String);
            var expression = GetProperty(nameof(Expression), "");
            // Blank or whitespace text gives null rather than an Expression built from empty
            // input. SaveProperties writes null back as an empty string, so the two methods stay
            // consistent.
            Expression = string.IsNullOrWhiteSpace(expression) ? null : new Expression(expression);
        }

        protected override void SaveProperties()
        {
            SetProperty(nameof(Name), Name);
            SetProperty(nameof(Description), Description);
            SetProperty(nameof(Type), Type);
            SetProperty(nameof(Expression), Expression is null ? "" : Expression.ExpressionString);
        }

    }
}
