/*
 * Wires the editor's tool commands and its text and dimension edits to the shared input dialog.
 * Each tool command clears the current object before taking a tool from the control's resources.
 * Each edit method awaits the dialog, applies or discards its result, and raises Changed so
 * listeners learn of the edit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia.Components.ImageEditing;
using ObmeLor.Avalonia.Converters;
using ObmeLor.Core;
using System;

namespace ObmeLor.Avalonia.Components;

public partial class ImageEditor : UserControl
{
    public ImageEditor()
    {
        InitializeComponent();
        // Each tool command clears CurrentObject first so nothing stays selected under the new
        // tool. The tool comes from FindResource with an as cast, so a missing key or a resource
        // of another type sets SelectedTool to null.
        SelectPanCommand = new RelayCommand(
            () =>
            {
                CurrentObject = null;
                SelectedTool = this.FindResource("SelectPan") as ViewTool;
            }
        );
        DrawLineCommand = new RelayCommand(
            () =>
            {
                CurrentObject = null;
                SelectedTool = this.FindResource("DrawLine") as ViewTool;
            }
        );
        DrawRectangleCommand = new RelayCommand(
            () =>
            {
                CurrentObject = null;
                SelectedTool = this.FindResource("DrawRectangle") as ViewTool;
            }
        );
        DrawEllipseCommand = new RelayCommand(
            () =>
            {
                CurrentObject = null;
                SelectedTool = this.FindResource("DrawEllipse") as ViewTool;
            }
        );
        DrawPolylineCommand = new RelayCommand(
            () =>
            {
                CurrentObject = null;
                SelectedTool = this.FindResource("DrawClosedLine") as ViewTool;
            }
        );
        DrawTextCommand = new RelayCommand(
            () =>
            {
                CurrentObject = null;
                SelectedTool = this.FindResource("DrawText") as ViewTool;
            }
        );
    }

    /// <summary>
    /// EditDimension raises this even when a null result removes the object, while EditDimensionAt
    /// raises it only when text is applied.
    /// </summary>
    public event EventHandler? Changed;

    public RelayCommand SelectPanCommand { get; }
    public RelayCommand DrawLineCommand { get; }
    public RelayCommand DrawRectangleCommand { get; }
    public RelayCommand DrawEllipseCommand { get; }
    public RelayCommand DrawPolylineCommand { get; }
    public RelayCommand DrawTextCommand { get; }

    /// <summary>
    /// Being async void, the method returns at the first await and callers cannot await it or catch
    /// its exceptions; a null dialog result leaves the text as it was and raises nothing.
    /// </summary>
    public async void EditText(TextObject textObject)
    {
        var newText = await InputDialog.Show(
            IoC,
            Strings.ImageEditor_Dialogs_EditText,
            Strings.ImageEditor_Dialogs_EditText_Message,
            textObject.Text,
            default
        );
        if (newText == null)
            return;
        textObject.Text = newText;
        Changed?.Invoke(this, new System.EventArgs());
    }

    public async void EditDimension(DimensionObject dimensionObject)
    {
        var originalText = dimensionObject.Text;
        var newText = await InputDialog.Show(
            IoC,
            Strings.ImageEditor_Dialogs_EditText,
            Strings.ImageEditor_Dialogs_EditText_Message,
            originalText,
            default
        );
        // A null result deletes the dimension instead of keeping its old text; Update is still
        // called on it afterwards, and CurrentObject is cleared either way.
        if (newText == null)
            RemoveObject(dimensionObject);
        else
            dimensionObject.Text = newText;
        dimensionObject.Update();
        CurrentObject = null;
        Changed?.Invoke(this, new System.EventArgs());
    }

    public async void EditTextAt(Point position)
    {
        var text = await InputDialog.Show(
            IoC,
            Strings.ImageEditor_Dialogs_EditText,
            Strings.ImageEditor_Dialogs_EditText_Message,
            "",
            default
        );
        // A null dialog result still adds an object, with empty text, because of the fallback to
        // an empty string.
        var textObject = new TextObject()
        {
            Text = text ?? "",
            FontSize = FontSize,
            PrimaryBrush = PrimaryBrush,
            Point = position
        };
        AddObject(textObject);
        Changed?.Invoke(this, new System.EventArgs());
    }

    public async void EditDimensionAt(Point position)
    {
        // The dimension is added and made current before the dialog opens, with length 100 and
        // angle 0, so it already shows while the dialog is up.
        var dimensionController = new DimensionObject()
        {
            Length = 100,
            FontSize = FontSize,
            PrimaryBrush = PrimaryBrush,
            Point = position,
            Angle = 0,
        };
        dimensionController.Update();
        AddObject(dimensionController);
        CurrentObject = dimensionController;

        var text = await InputDialog.Show(
            IoC,
            Strings.ImageEditor_Dialogs_EditText,
            Strings.ImageEditor_Dialogs_EditText_Message,
            "",
            default
        );

        // On a null result the placeholder is removed and deselected, and Changed is not raised.
        if (text == null)
        {
            RemoveObject(dimensionController);
            CurrentObject = null;
        }
        else
        {
            dimensionController.Text = text;
            dimensionController.Update();
            Changed?.Invoke(this, new System.EventArgs());
        }
    }
}
