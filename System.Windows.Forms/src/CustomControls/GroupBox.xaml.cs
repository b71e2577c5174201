using System.ComponentModel;

namespace CustomControls
{
  /// <summary>
  /// Represents the custom GroupBox control.
  /// </summary>
  [DesignTimeVisible(false)]
  public partial class GroupBox : System.Windows.Controls.GroupBox
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="GroupBox"/> class.
    /// </summary>
    public GroupBox()
    {
      // This loads the markup half of the partial class. Without it, nothing defined in XAML
      // applies.
      InitializeComponent();
    }
  }
}
