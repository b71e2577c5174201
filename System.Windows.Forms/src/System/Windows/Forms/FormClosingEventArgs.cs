using System.ComponentModel;

namespace System.Windows.Forms
{
  /// <summary>
  /// Provides data for the <see cref="Form.Closing"/> event.
  /// </summary>
  public class FormClosingEventArgs : CancelEventArgs
  {
    #region Properties

    /// <summary>
    /// Gets a value indicating the reason for the closure of a form.
    /// </summary>
    public CloseReason CloseReason { get; }
    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="FormClosingEventArgs"/> class.
    /// </summary>
    /// <param name="closeReason">The reason for the form closing.</param>
    /// <param name="cancel">True to cancel the closing.</param>
    public FormClosingEventArgs(CloseReason closeReason, bool cancel)
      : base(cancel)
    {
      // The starting cancel value goes to the base class, and handlers may still change it
      // afterwards.
      this.CloseReason = closeReason;
    }

    #endregion // Constructors
  }
}
