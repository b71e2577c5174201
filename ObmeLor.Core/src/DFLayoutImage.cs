using System;
using System.Text.Json.Serialization;

namespace ObmeLor.Core;

/// <summary>
/// Layout control showing a picture; only the image link's ID and FileName are persisted.
/// </summary>
public class DFLayoutImage: DFLayoutControl
{
    private ImageDocumentLink? _image = null;

    [EditorSequence(0)]
    public ImageDocumentLink? Image => this.InitializeField(ref _image, "Image");

    protected override string GetDescription()
    {
        // With no image the description is an empty string.
        return Image == null ? "" : Image.FileName;
    }

    /// <summary>
    /// Populates all properties of this class from serialized storage
    /// </summary>
    protected override void LoadProperties()
    {
        base.LoadProperties();
        // Image is used with a null-forgiving operator, so this relies on InitializeField
        // returning an instance; an empty Guid and empty file name are the defaults when nothing
        // is stored.
        Image!.ID = GetProperty<Guid>("Image.ID", Guid.Empty);
        Image!.FileName = GetProperty<string>("Image.FileName", "");
    }
    
    /// <summary>
    /// Saves all properties of this class to serialized property table
    /// </summary>
    protected override void SaveProperties()
    {
        base.SaveProperties();
        SetProperty("Image.ID", Image!.ID);
        SetProperty("Image.FileName", Image!.FileName);
    }
}
