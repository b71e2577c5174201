using FastReport;
using FastReport.Utils;
using System.Windows.Controls;
using System.Windows.Media;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents a display item with a label used to display an item that has two states: on and off.
    /// It can also be displayed as a button that appears pushed in when on and pushed out when off.
    /// </summary>
    public class CheckBox : ToggleButtonBase
    {
        /// <summary>
        /// The label is this text block, set as the inner check box's content in the constructor.
        /// </summary>
        private TextBlock textBlock;
        /// <summary>
        /// Starts at the enum's default value. The constructor applies no template, so the stock
        /// WPF check box look stays until a different value is assigned.
        /// </summary>
        private Appearance appearance;
        
        /// <summary>
        /// Protected access to inner CheckBox.
        /// </summary>
        protected new System.Windows.Controls.CheckBox control { get; }

        /// <summary>
        /// Gets or sets a value indicating the appearance of the check box control is 
        /// displayed as a check box or as a button.
        /// </summary>
        public Appearance Appearance
        {
            get { return appearance; }
            set 
            { 
                // The template is swapped only on a real change. ApplyTemplate builds the new
                // visual tree at once, so FindName("image") works right away.
                if (value != appearance)
                {
                    appearance = value;
                    control.Template = value == Appearance.Button ? toggleButtonTemplate : checkBoxTemplate;
                    control.ApplyTemplate();
                }
            }
        }

        /// <inheritdoc/>
        protected override void UpdateControlImage(ImageSource image)
        {            
            // Only the button template has an element named "image". In check-box appearance the
            // image is ignored.
            if (Appearance == Appearance.Button)
            {
                Image wpfImage = control.Template.FindName("image", control) as Image;
                wpfImage.Source = image;
                wpfImage.Visibility = image == null ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        
        /// <inheritdoc/>
        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Dims the label to half opacity while disabled.
            textBlock.Opacity = this.Enabled ? 1 : 0.5;
        }

        /// <summary>
        /// Button look: the inner ToggleButton's IsChecked binds two-way by default, so clicks
        /// reach the outer check box. There is no ContentPresenter, so the label is not shown in
        /// this appearance.
        /// </summary>
        private const string template = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType =\"CheckBox\">" +
            "<ToggleButton IsChecked=\"{Binding IsChecked, RelativeSource={RelativeSource TemplatedParent}}\" >" +
            "<Image Name=\"image\" Width=\"16\" Height=\"16\" /></ToggleButton></ControlTemplate>";

        /// <summary>
        /// Parsed once and shared by every instance.
        /// </summary>
        private readonly static ControlTemplate toggleButtonTemplate = System.Windows.Markup.XamlReader.Parse(template) as ControlTemplate;

        /// <summary>
        /// Check-box look: the ContentPresenter keeps the wrapping text block visible next to the
        /// box.
        /// </summary>
        private const string template1 = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType =\"CheckBox\">" +
            "<CheckBox IsChecked=\"{Binding IsChecked, RelativeSource={RelativeSource TemplatedParent}}\" ><ContentPresenter/></CheckBox></ControlTemplate>";

        private readonly static ControlTemplate checkBoxTemplate = System.Windows.Markup.XamlReader.Parse(template1) as ControlTemplate;

        /// <summary>
        /// Initializes a new instance of the <see cref="CheckBox"/> class.
        /// </summary>
        public CheckBox()
        {
            control = new System.Windows.Controls.CheckBox();
            SetControl(control);

            textBlock = new TextBlock();
            // Long labels break onto more lines instead of being clipped.
            textBlock.TextWrapping = TextWrapping.Wrap;
            control.Content = textBlock;
        }
    }
}
