/*
 * Defines the stored document entity: file name, privacy flag, timestamp, CRC and the raw bytes.
 * FromFile builds a Document from a file on disk. The setters notify only on a change. Created and
 * CreatedBy return the base values unchanged, and only their attributes differ from the base.
 */
using System;
using System.IO;

using ObmeLor.Core;

namespace ObmeLor.Core;

[UserTracking(typeof(User))]
public class Document : Entity, IRemotable, IPersistent, ILicense<CoreLicense>
{
            
    #region Properties
        
        
    [EditorSequence(1)]
    [TextBoxEditor]
    public string FileName
    {
        get => field;
        set
        {
            if (!string.Equals(field, value, System.StringComparison.Ordinal))
                OnPropertyChanged(nameof(FileName), field, field = value);
        }
    } = "";
        
        
    [EditorSequence(2)]
    [CheckBoxEditor]
    public bool Private
    {
        get => field;
        set
        {
            if (field != value)
                OnPropertyChanged(nameof(Private), field, field = value);
        }
    }

        
        
        
    [TimestampEditor(Editable = Editable.Hidden)]
    public DateTime TimeStamp
    {
        get => field;
        set
        {
            if (!DateTime.Equals(field, value))
                OnPropertyChanged(nameof(TimeStamp), field, field = value);
        }
    }

        
    [CodeEditor(Editable = Editable.Enabled)]
    public string CRC
    {
        get => field;
        set
        {
            if (!string.Equals(field, value, System.StringComparison.Ordinal))
                OnPropertyChanged(nameof(CRC), field, field = value);
        }
    } = "";
        
    
    [NullEditor]
    [ExternalStorage]
    public byte[] Data
    {
        get => field;
        set
        {
            // object.Equals on arrays compares references. Assigning a new array with the same
            // bytes still raises a change, while editing the existing array in place raises none.
            if (!Equals(field, value))
                OnPropertyChanged(nameof(Data), field, field = value);
        }
    } = Array.Empty<byte>();

    [TimestampEditor(Editable = Editable.Hidden)]
    public override DateTime Created => base.Created;

    [TextBoxEditor(Editable = Editable.Hidden)]
    public override string CreatedBy => base.CreatedBy;


    #endregion

    public override string ToString()
    {
        return FileName;
    }

    public static Document FromFile(string filename)
    {
        // The file is read into memory once, and the same bytes feed both Data and the CRC, so the
        // checksum describes the stored content. A missing file throws from ReadAllBytes.
        var data = File.ReadAllBytes(filename);
        // FileName keeps only the name part, so C:\docs\plan.pdf becomes plan.pdf. TimeStamp is
        // the file's local last-write time.
        return new Document
        {
            Data = data,
            FileName = Path.GetFileName(filename),
            CRC = CoreUtils.CalculateCRC(data),
            TimeStamp = new FileInfo(filename).LastWriteTime
        };

    }
}
