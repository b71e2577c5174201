/*
 * Contract for an image editor object with a brush, an active state, a backing control and an
 * update.
 */
using Avalonia.Media;
using Avalonia.Controls;

namespace ObmeLor.Avalonia.Components.ImageEditing;

interface IImageEditorObject
{
    IBrush PrimaryBrush { get; set; }
    void SetActive(bool active);
    Control GetControl();
    void Update();
}
