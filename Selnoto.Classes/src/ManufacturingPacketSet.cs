using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

[EntitySecurity(CanView = typeof(CanView<ManufacturingFactory>), CanEdit = typeof(CanEdit<ManufacturingFactory>), CanDelete = typeof(CanEdit<ManufacturingFactory>))]
public class ManufacturingPacketSet : Entity, IRemotable, IPersistent, ILicense<ManufacturingLicense>
{
    [EditorSequence(1)]
    [UniqueCodeEditor(Visible = ObmeLor.Core.Visible.Default, Editable = ObmeLor.Core.Editable.Enabled)]
    public string Code { get => GetValue<string>(nameof(Code)); set => SetValue(nameof(Code), value); }
    
    [EditorSequence(2)]
    [TextBoxEditor]
    public string Description { get => GetValue<string>(nameof(Description)); set => SetValue(nameof(Description), value); }

    [EditorSequence(3)]
    [CheckBoxEditor]
    public bool Visible { get => GetValue<bool>(nameof(Visible)); set => SetValue(nameof(Visible), value); }

    public override string ToString()
    {
        return Code + ": " + Description;
    }
    
#if !NETFRAMEWORK
    public ManufacturingPacketSet() : base()
    {
        Visible = true;
    }
#endif
}
