/*
 * Links to a QuoteDesign and carries its quote, description and size alongside the ID.
 * QuoteDesignItem's takeoff lookup reads the quote ID through this link's Quote property.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class QuoteDesignLink : EntityLink<QuoteDesign>, IQuoteDesign
    {
        private QuoteLink quote;
        [NullEditor]
        public QuoteLink Quote
        {
            get => GetValue(ref quote);
            set => SetValue(ref quote, value);
        }

        private Guid id;

        [NullEditor]
        public override Guid ID
        {
            get => GetValue(ref id); set => SetValue(ref id, value);
        }
        
        private string description;
        /// <summary>
        /// Shown in editors but not editable through the link.
        /// </summary>
        [TextBoxEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public string Description
        {
            get => GetValue(ref description);
            set => SetValue(ref description, value);
        }
        
        private double size;
        
        /// <summary>
        /// Neither shown nor editable in editors.
        /// </summary>
        [DoubleEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
        [EditorSequence(2)]
        public double Size
        {
            get => GetValue(ref size);
            set => SetValue(ref size, value);
        }
    }
}
