/*
 * Pairs a parent entity with its form so both can be saved or loaded as one binary record. The
 * parent is written and read first, then the form.
 */
using System.Linq.Expressions;
using System.Security;
using Avalonia.Media.TextFormatting;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.DigitalForms;

public class DigitalFormCacheModel<TParent, TParentLink, TForm> : ISerializeBinary
    where TParent : Entity, IRemotable, IPersistent, new()
    where TParentLink : EntityLink<TParent>, new()
    where TForm : BaseEntityForm<TParent, TParentLink, TForm>, IRemotable, IPersistent,
    IDigitalFormInstance<TParentLink>, new()
{
    public TParent Parent { get; set; }
    public TForm Form { get; set; }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        Parent = reader.ReadObject<TParent>();
        Form = reader.ReadObject<TForm>();
    }

    /// <summary>
    /// Writes in the same order that DeserializeBinary reads. Changing the order in only one of the
    /// two methods would make each object be read back as the other type.
    /// </summary>
    public void SerializeBinary(CoreBinaryWriter writer)
    {
        writer.WriteObject(Parent);
        writer.WriteObject(Form);
    }
}
