/*
 * Shows a string form field in one of two ways. By default it is an editable text box. When the
 * popup editor property is set, it is instead a "..." button beside a text block, and the button
 * opens a multiline text dialog. The private Text property sends every read and write to whichever
 * control Create built, so the value, serialized value and emptiness methods all go through it.
 * Changes are reported through ChangeField: from the text box only after OnLoaded has run, and
 * from the popup only when the dialog returns a non-null result.
 */
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Core;
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;

namespace PRS.Avalonia.DigitalForms
{
    internal partial class DFStringFieldControl : DigitalFormFieldControl<DFLayoutStringField, DFLayoutStringFieldProperties, string, string>
    {
        /// <summary>
        /// Never returns null: a missing text box or an unset backing field both read as an empty
        /// string.
        /// </summary>
        private string Text
        {
            get
            {
                if (Field.Properties.PopupEditor == false)
                {
                    return TextBox?.Text ?? "";
                }
                else
                {
                    // In popup mode the text block only displays the value, so the backing field
                    // holds it.
                    return text ?? "";
                }
            }
            set
            {
                if (Field.Properties.PopupEditor == true)
                {
                    // Writes both the backing field and the text block, so Create must already
                    // have built the text block in popup mode.
                    text = value;
                    TextBlock.Text = value ;
                }
                else
                {
                    // In text box mode, a write made before Create has run is dropped.
                    if (TextBox != null)
                        TextBox.Text = value;
                }
            }
        }

        private string text;

        public override void SetSerializedValue(string value)
        {
            Text = value;
        }

        public override string GetSerializedValue()
        {
            return Text;
        }

        private TextBox TextBox;
        private Button Btn;
        private TextBlock TextBlock;

        /// <summary>
        /// Stays false until OnLoaded, so text changes made while the control is being filled do
        /// not raise field-change events.
        /// </summary>
        private bool _initialised;

        protected override void OnLoaded(global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            base.OnLoaded(e);
            _initialised = true;
        }

        protected override Control Create()
        {            

            if (Field.Properties.PopupEditor == true)
            {
                DockPanel panel = new DockPanel();

                Btn = new Button { Content = "..."};
                // PopupCommand is the command that RelayCommand generates from the Popup method
                // below.
                Btn.Command = PopupCommand;

                TextBlock = new TextBlock();
                TextBlock.Classes.Add("DFStringFieldControl");

                DockPanel.SetDock(Btn, Dock.Left);
                DockPanel.SetDock(TextBlock, Dock.Right);

                panel.Children.Add(Btn);
                panel.Children.Add(TextBlock);


                return panel;
            }
            else
            {
                TextBox = new TextBox();
                TextBox.Text = Field.Properties.Default;
                TextBox.TextWrapping = Field.Properties.TextWrapping ? global::Avalonia.Media.TextWrapping.Wrap : global::Avalonia.Media.TextWrapping.NoWrap;
                TextBox.TextAlignment = global::Avalonia.Media.TextAlignment.Left;
                TextBox.VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                TextBox.VerticalAlignment = VerticalAlignment.Stretch;
                // Attached after the default text is set, so filling in the default never fires
                // this handler.
                TextBox.TextChanged += (sender, e) =>
                {
                    if (!_initialised) return;
                    ChangeField();
                };

                return TextBox;
            }
        }

        public override void SetBackground(IBrush brush, bool defaultColour)
        {
            if (Field.Properties.PopupEditor == true)
            {
                Background = brush;
            }
            else
            {
                // Text box mode colours only the box, while popup mode colours the whole control.
                TextBox.Background = brush;
            }
        }

        [RelayCommand]
        private async Task Popup()
        {
            // The dialog opens holding the current text. A null result means it was cancelled and
            // nothing changes; an empty string is still applied and reported.
            string result = await Navigation.Popup<TextDialogViewModel, string>(x =>
                {
                    x.Text = Text;
                    x.Multiline = true;
                });

            if (result != null)
            {
                Text = result;
                ChangeField();
            }
        }

        public override string GetValue()
        {
            return Text;
        }

        public override void SetValue(string value)
        {
            Text = value;
        }

        protected override bool IsEmpty()
        {
            // Whitespace-only text counts as empty when required-field validation runs.
            return string.IsNullOrWhiteSpace(Text);
        }

        public override void SetEnabled(bool enabled)
        {
            IsEnabled = enabled;
        }

        public override bool GetEnabled()
        {
            return IsEnabled;
        }
    }
}
