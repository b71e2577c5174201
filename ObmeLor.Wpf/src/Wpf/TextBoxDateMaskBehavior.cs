/*
 * Turns an attached TextBox into a date mask. Only text input that parses as an integer is
 * accepted. After each change, the separators of the date format are stripped and re-inserted at
 * fixed digit positions. Those positions are worked out by formatting today's date on every
 * assignment to Format. Double-clicking fills the box with the current date and time in that
 * format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Microsoft.Xaml.Behaviors;
using System.Timers;

namespace ObmeLor.WPF
{
    public class TextBoxDateMaskBehavior : Behavior<TextBox>
    {
        public string Format
        {
            get
            {
                return _format;
            }
            set
            {
                _format = value;
                ReloadSeparators();
            }
        }

        /// <summary>
        /// Records each non-digit character of the formatted date with its index in the digit-only
        /// text. For dd/MM/yyyy the slashes sit at formatted indices 2 and 5, which gives (2,'/')
        /// and (4,'/').
        /// </summary>
        private void ReloadSeparators()
        {
            _separators.Clear();

            var formatted = String.Format("{0:" + _format + "}", DateTime.Today);

            var offset = 0;

            for (int i = 0; i < formatted.Length; i++)
            {
                var ch = formatted[i];
                if (!char.IsNumber(ch))
                {
                    _separators.Add(new Tuple<int, char>(i - offset, ch));
                    offset++;
                }
            }
        }

        /// <summary>
        /// True until the first keystroke. It decides whether a text change selects all the text or
        /// moves the caret to the end.
        /// </summary>
        bool bFirst = true;

        private List<Tuple<int, char>> _separators = new List<Tuple<int, char>>();

        private string _format = "";

        public TextBoxDateMaskBehavior(string format)
        {
            // A blank or null format falls back to dd/MM/yyyy.
            Format = string.IsNullOrWhiteSpace(format) ? "dd/MM/yyyy" : format;
        }

        protected override void OnAttached()
        {
            AssociatedObject.PreviewTextInput += this.PreviewTextInput;
            AssociatedObject.TextChanged += this.TextChanged;
            AssociatedObject.MouseDoubleClick += this.MouseDoubleClick;
            base.OnAttached();
        }

        protected override void OnDetaching()
        {
            AssociatedObject.MouseDoubleClick -= this.MouseDoubleClick;
            AssociatedObject.TextChanged -= this.TextChanged;
            AssociatedObject.PreviewTextInput -= this.PreviewTextInput;
            base.OnDetaching();
        }

        private void MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            this.AssociatedObject.Text = String.Format("{0:" + Format + "}", DateTime.Now);
        }

        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            bFirst = false;

            // Rejects any input chunk that does not parse as an integer, such as letters or
            // separator keys.
            if (!int.TryParse(e.Text, out _))
            {
                e.Handled = true;
            }
        }

        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            var newText = (AssociatedObject.Text?.Trim() ?? "");
            foreach(var sep in _separators)
            {
                newText = newText.Replace(sep.Item2.ToString(), "");
            }

            var formatted = newText;

            // Separators are inserted from the last one back, so the earlier digit indices stay
            // valid. A separator is added only once digits follow its position. For example,
            // digits 0103 with (2,'/') and (4,'/'): 4 > 4 fails, 4 > 2 inserts, giving 01/03.
            for (int i = _separators.Count - 1; i >= 0; i--)
            {
                if (newText.Length > _separators[i].Item1)
                {
                    formatted = formatted.Insert(_separators[i].Item1, _separators[i].Item2.ToString());
                }
            }

            // Setting Text raises TextChanged again, but running this method on already formatted
            // text produces the same string.
            AssociatedObject.Text = formatted;

            if (bFirst)
            {
                AssociatedObject.SelectAll();
            } else
            {
                AssociatedObject.Select(AssociatedObject.Text.Length, 0);
            }

            e.Handled = true;
        }

    }

}
