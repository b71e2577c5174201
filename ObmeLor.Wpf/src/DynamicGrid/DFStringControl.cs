/*
 * Edits a short string either inline in a TextBox or, when Field.Properties.PopupEditor is set,
 * through a "..." button that opens a text dialog. The private Text property hides which store is
 * in use, so values, serialization and IsEmpty all go through it. Text reads PopupEditor on every
 * call, so it agrees with Create only while that setting keeps the value it had when Create ran.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid
{

    /// <summary>
    /// A one or more line area for a short string value.
    /// </summary>
    public class DFStringControl : DynamicFormFieldControl<DFLayoutStringField, DFLayoutStringFieldProperties, string, string>
    {
        private string Text
        {
            [return: NotNull]
            get
            {
                 // Popup mode keeps the value in the text field, and inline mode reads the
                 // TextBox. In both modes null becomes "", so the NotNull contract on the getter
                 // holds.
                 if(Field.Properties.PopupEditor)
                    return text ?? "";
                else
                    return TextBox?.Text ?? "";
            }
            set
            {
                if (Field.Properties.PopupEditor)
                    text = value;
                else
                {
                    // In inline mode, an assignment made before Create has built the TextBox is
                    // dropped.
                    if (TextBox != null)
                        TextBox.Text = value;
                }
            }


        }
        private TextBox TextBox;

        private string text;

        private Button Btn;

        public override void SetSerializedValue(string value)
        {
            Text = value;
        }

        public override string GetSerializedValue()
        {
            return Text;
        }

        protected override FrameworkElement Create()
        {
            FrameworkElement result = null;
            if (Field.Properties.PopupEditor)
            {
                this.Btn = new Button() { Content = "..." };
                Btn.Click += Btn_Click;

                result = this.Btn;
            }
            else
            {
                this.TextBox = new TextBox();
                this.TextBox.Text = Field.Properties.Default;
                this.TextBox.TextWrapping = Field.Properties.TextWrapping ? TextWrapping.Wrap : TextWrapping.NoWrap;
                this.TextBox.VerticalContentAlignment = VerticalAlignment.Top;
                this.TextBox.TextAlignment = TextAlignment.Left;
                // Setting Text through SetValue also raises TextChanged when the text differs. So
                // in inline mode, programmatic sets call ChangeField just as typing does.
                this.TextBox.TextChanged += (sender,e) => ChangeField();
                result = this.TextBox;
            }
            return result;
        }

        private void Btn_Click(object sender, RoutedEventArgs e)
        {
            string value = Text;
            // value is passed by ref. The edited text replaces Text only when Execute returns
            // true.
            if (TextBoxDialog.Execute("Edit Comment", ref value, true))
            {
                // Popup edits call ChangeField, like edits typed into the TextBox.
                Text = value;
                ChangeField();
            }
        }

        public override string GetValue()
        {
            return Text;
        }

        public override void SetValue(string value)
        {
            this.Text = value;
        }

        protected override bool IsEmpty()
        {
            // Text that is only whitespace counts as empty.
            return string.IsNullOrWhiteSpace(Text);
        }
    }
}
