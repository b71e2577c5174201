/*
 * Adds the ability to receive an ImageEditorState to the image editor object contract.
 */
namespace ObmeLor.Avalonia.Components.ImageEditing;

interface IImageEditorStateObject : IImageEditorObject
{
    void SetState(ImageEditorState state);
}
