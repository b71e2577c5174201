using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;

namespace CustomControls
{
  /// <summary>
  /// Represents the custom NumericUpDown control.
  /// </summary>
  [DesignTimeVisible(false)]
  public partial class NumericUpDown : UserControl, INotifyPropertyChanged
  {
    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Gets or sets the maximum value.
    /// </summary>
    public decimal Maximum
    {
      get { return (decimal)GetValue(MaximumProperty); }
      set { SetValue(MaximumProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="Maximum" /> dependency property.
    /// </summary>
    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register("Maximum", typeof(decimal), typeof(NumericUpDown),
        new UIPropertyMetadata(new decimal(100)));

    /// <summary>
    /// Gets or sets the minimum value.
    /// </summary>
    public decimal Minimum
    {
      get { return (decimal)GetValue(MinimumProperty); }
      set { SetValue(MinimumProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="Minimum"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register("Minimum", typeof(decimal), typeof(NumericUpDown),
        new UIPropertyMetadata(new decimal(0)));

    /// <summary>
    /// Gets or sets the current value.
    /// </summary>
    public decimal Value
    {
      get { return (decimal)GetValue(ValueProperty); }
      // SetCurrentValue changes the value without removing a binding placed on Value.
      set { SetCurrentValue(ValueProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="Value"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register("Value", typeof(decimal), typeof(NumericUpDown),
    new UIPropertyMetadata(new decimal(0), (o, e) => { ((NumericUpDown)o).RaiseValueChangedEvent(e); }));
    /// <summary>
    /// Occurs when a value changes.
    /// </summary>
    public event System.EventHandler<DependencyPropertyChangedEventArgs> ValueChanged;

    /// <summary>
    /// This is raised from the property-changed callback, so it fires for every real change,
    /// including changes from bindings and clamping.
    /// </summary>
    private void RaiseValueChangedEvent(DependencyPropertyChangedEventArgs e)
    {
      ValueChanged?.Invoke(this, e);
    }
    /// <summary>
    /// Gets or sets the increment value.
    /// </summary>
    public decimal Increment
    {
      get { return (decimal)GetValue(IncrementProperty); }
      set { SetValue(IncrementProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="Increment"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty IncrementProperty =
        DependencyProperty.Register("Increment", typeof(decimal), typeof(NumericUpDown),
        new UIPropertyMetadata(new decimal(1)));
    /// <summary>
    /// Gets or sets the number of decimal places.
    /// </summary>
    public int DecimalPlaces
    {
      get { return (int)GetValue(DecimalPlacesProperty); }
      set { SetValue(DecimalPlacesProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="DecimalPlaces"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty DecimalPlacesProperty =
        DependencyProperty.Register("DecimalPlaces", typeof(int), typeof(NumericUpDown),
        new PropertyMetadata(0));

    /// <summary>
    /// Gets or sets the formatted value.
    /// </summary>
    public string FormattedValue
    {
      get
      {
        decimal value = Value;
        // The "N" format uses the current culture's group separator. For example, 1234.5 with 2
        // decimal places gives "1,234.50" in en-US.
        return value.ToString("N" + DecimalPlaces.ToString());
      }
      set
      {
        decimal newvalue;
        // Text that cannot be parsed is ignored and Value stays as it was. Parsed values are not
        // clamped to Minimum or Maximum here.
        if (decimal.TryParse(value, out newvalue))
          Value = newvalue;
      }
    }

    /// <summary>
    /// Called when property value was changed.
    /// </summary>
    /// <param name="e"></param>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
      base.OnPropertyChanged(e);
      // FormattedValue depends on both Value and DecimalPlaces, so a change to either must notify
      // its bindings.
      if (e.Property.Name == "Value" || e.Property.Name == "DecimalPlaces")
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FormattedValue"));
    }

    private void btnUp_Click(object sender, RoutedEventArgs e)
    {
      // The step happens only below Maximum, and an overshoot is then clamped. For example, 99 + 5
      // with a maximum of 100 becomes 104 and then 100, raising ValueChanged twice.
      if (this.Value < this.Maximum)
      {
        this.Value += this.Increment;
        if (this.Value > this.Maximum)
          this.Value = this.Maximum;
      }
    }

    private void btnDown_Click(object sender, RoutedEventArgs e)
    {
      // This mirrors btnUp_Click. A step below Minimum is clamped back to Minimum.
      if (this.Value > this.Minimum)
      {
        this.Value -= this.Increment;
        if (this.Value < this.Minimum)
          this.Value = this.Minimum;
      }
    }

    private void tbmain_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
      // Enter pushes the typed text to the binding source right away instead of waiting for the
      // binding's usual trigger.
      if (e.Key == System.Windows.Input.Key.Enter)
      {
        ((TextBox)sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
      }

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="NumericUpDown"/> class.
    /// </summary>
    public NumericUpDown()
    {
      InitializeComponent();
    }
  }
}
