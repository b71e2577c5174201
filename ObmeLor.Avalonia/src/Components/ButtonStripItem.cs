/*
 * One selectable entry of a button strip, holding its text, selected state, an index and the
 * command its owning strip assigns. Changing Selected toggles the :selected pseudo-class so styles
 * can highlight the chosen entry.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.LogicalTree;
using Avalonia.Media;
using System;
using Avalonia;
using Avalonia.Controls.Metadata;
using System.Windows.Input;

namespace ObmeLor.Avalonia.Components
{
    [PseudoClasses(":selected")]
    public class ButtonStripItem : TemplatedControl
    {
        public static readonly StyledProperty<string> TextProperty = AvaloniaProperty.Register<ButtonStripItem, string>(
            nameof(Text));
        public static readonly StyledProperty<bool> SelectedProperty =
            AvaloniaProperty.Register<ButtonStripItem, bool>(nameof(Selected));
        public static readonly StyledProperty<int> IndexProperty =
            AvaloniaProperty.Register<ButtonStripItem, int>(nameof(Index));
        
        /// <summary>
        /// Set by the owning strip to its selection command, which takes this item as its
        /// parameter.
        /// </summary>
        public static readonly StyledProperty<ICommand> CommandProperty =
            AvaloniaProperty.Register<ButtonStripItem, ICommand>(nameof(Command));
        
        
        public string Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }
        
        public bool Selected
        {
            get => GetValue(SelectedProperty);
            set => SetValue(SelectedProperty, value);
        }

        public int Index
        {
            get => GetValue(IndexProperty);
            set => SetValue(IndexProperty, value);
        }
        
        public ICommand Command
        {
            get => GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public ButtonStripItem()
        {
        }

        /// <summary>
        /// Used when the strip wraps plain values or strings; Tag is left for the caller to set.
        /// </summary>
        public ButtonStripItem(string text) => Text = text;
        
        static ButtonStripItem()
        {
            SelectedProperty.Changed.AddClassHandler<ButtonStripItem>(Selected_Changed);
        }

        /// <summary>
        /// Runs on every change of Selected, including when the strip clears the other items, so
        /// the pseudo-class always matches the property.
        /// </summary>
        private static void Selected_Changed(ButtonStripItem item, AvaloniaPropertyChangedEventArgs args)
        {
            item.PseudoClasses.Set(":selected", item.Selected);
        }
    }
}
