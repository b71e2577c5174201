/*
 * Defines a named kit formula: a unique Code, a Description and a Formula string edited in an
 * expression editor, tracked for users under Quote. The nested generator offers the property names
 * of QuoteCostSheetItem as the variables a formula can use, and the setters skip ordinally equal
 * values before calling SetValue.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{

	[UserTracking(typeof(Quote))]
    public class KitFormula : Entity, IRemotable, IPersistent, ILicense<QuotesManagementLicense>
	{
        [EditorSequence(1)]
		[UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
		public string Code
		{
            get
            {
                return GetValue<string>();
            }
            set
            {
                if (string.Equals(Code, value, StringComparison.Ordinal)) return;
                SetValue(value);
            }
		}

        [EditorSequence(2)]
        [TextBoxEditor]
		public string Description
		{
			get
			{
                return GetValue<string>();
            }
			set
			{
                if (string.Equals(Description, value, StringComparison.Ordinal)) return;
                SetValue(value);
            }
		}

        /// <summary>
        /// Formula is virtual, so derived types can override how it is read or stored.
        /// </summary>
        [EditorSequence(3)]
        [ExpressionEditor(null, typeof(KitFormulaExpressionGenerator))]
        public virtual string Formula
        {
            get { return GetValue<string>(); }
            set
            {
                if (string.Equals(Formula, value, StringComparison.Ordinal)) return;
                SetValue(value);
            }
        }


        public override string ToString()
        {
            return $"{Code}: {Description}";
        }
		
        private class KitFormulaExpressionGenerator : IExpressionModelGenerator
        {
            /// <summary>
            /// The items argument is ignored, so every call builds the same list: the keys of what
            /// CoreUtils.PropertyList returns for QuoteCostSheetItem, with a predicate that accepts
            /// every property.
            /// </summary>
            public System.Collections.Generic.List<string> GetVariables(Object[] items)
            {
                System.Collections.Generic.List<string> Result = new System.Collections.Generic.List<string>();
                foreach (string prop in CoreUtils.PropertyList(typeof(QuoteCostSheetItem), x => true, true).Keys)
                {
                    Result.Add(prop);
                }
                return Result;
            }

        }

    }

}
