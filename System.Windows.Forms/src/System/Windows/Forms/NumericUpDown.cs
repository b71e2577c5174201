/*
 * Presents a WPF numeric spinner through the Windows Forms NumericUpDown API. Value, range, step
 * and decimal places pass straight through to the inner control, and its value-change notification
 * is raised again as ValueChanged with empty arguments. SetControlHeight is overridden to do
 * nothing, and the constructor sets Height to 22 once the control is attached.
 */
using CustomControls;
using System;
using System.Windows;
using SW = System.Windows;

namespace System.Windows.Forms
{
  public class NumericUpDown : Control, System.ComponentModel.ISupportInitialize
  {
    protected override void SetControlHeight(int value)
    {
    }

    protected new CustomControls.NumericUpDown control { get; }

    public decimal Value
    {
      get
      {
        return control.Value;
      }
      set
      {
        control.Value = value;
      }
    }

    public decimal Minimum
    {
      get
      {
        return control.Minimum;
      }
      set
      {
        control.Minimum = value;
      }
    }

    public decimal Maximum
    {
      get
      {
        return control.Maximum;
      }
      set
      {
        control.Maximum = value;
      }
    }

    public decimal Increment
    {
      get
      {
        return control.Increment;
      }
      set
      {
        control.Increment = value;
      }
    }

    public int DecimalPlaces
    {
      get
      {
        return control.DecimalPlaces;
      }
      set
      {
        control.DecimalPlaces = value;
      }
    }

    public bool ThousandsSeparator { get; set; }

    public bool Hexadecimal { get; set; }

    public HorizontalAlignment TextAlign { get; set; }

    public event EventHandler ValueChanged;

    public void BeginInit()
    {
    }

    public void EndInit()
    {
    }

    public NumericUpDown()
    {
      control = new CustomControls.NumericUpDown();
      SetControl(control);

      control.ValueChanged += (object sender, DependencyPropertyChangedEventArgs args) =>
      {
        ValueChanged?.Invoke(this, EventArgs.Empty);
      };

      Height = 22;
    }
  }
}
