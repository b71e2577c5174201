/*
 * Carries drag-and-drop data, modifier key state, pointer position and the effects the source
 * allows to drag handlers. Every value is fixed at construction except Effect, which handlers may
 * overwrite with the effect they choose.
 */
using System;

namespace System.Windows.Forms
{
  public class DragEventArgs : EventArgs
  {
    #region Fields

    private IDataObject data;
    private int keyState;
    private int x;
    private int y;
    private DragDropEffects allowedEffect;
    private DragDropEffects effect;

    #endregion

    #region Public properties

    public IDataObject Data
    {
      get { return data; }
    }

    public int KeyState
    {
      get { return keyState; }
    }

    public int X
    {
      get { return x; }
    }

    public int Y
    {
      get { return y; }
    }

    public DragDropEffects AllowedEffect
    {
      get { return allowedEffect; }
    }

    /// <summary>
    /// This is the only writable property, and the constructor's effect argument is only its
    /// starting value. Nothing here checks it against AllowedEffect.
    /// </summary>
    public DragDropEffects Effect
    {
      get { return effect; }
      set { effect = value; }
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Values are stored as given, with no null or range checks, so x and y stay in whatever
    /// coordinates the caller used.
    /// </summary>
    public DragEventArgs(IDataObject data,
      int keyState, int x, int y,
      DragDropEffects allowedEffect, DragDropEffects effect)
    {
      this.data = data;
      this.keyState = keyState;
      this.x = x;
      this.y = y;
      this.allowedEffect = allowedEffect;
      this.effect = effect;
    }

    #endregion
  }
}
