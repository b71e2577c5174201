/*
 * A persistent join row pairing one ManufacturingTemplateGroup with one Product, declared through
 * IManyToMany of those two types. Each side is a nullable link chosen in a popup editor for its
 * entity.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

public class ManufacturingTemplateGroupProducts : Entity, IRemotable, IPersistent, IManyToMany<ManufacturingTemplateGroup,Product>, ILicense<ManufacturingLicense>
{
    private ManufacturingTemplateGroupLink? _TemplateGroup;
    private ProductLink? _Product;

    [PopupEditor(typeof(ManufacturingTemplateGroup))]
    [EditorSequence(1)]
    [EntityRelationship(DeleteAction.SetNull)]
    public ManufacturingTemplateGroupLink? TemplateGroup
    { 
        get { return GetValue<ManufacturingTemplateGroupLink?>(typeof(ManufacturingTemplateGroupLink), ref _TemplateGroup, nameof(TemplateGroup)); }
        set { if (Equals(_TemplateGroup, value)) return; var o = TemplateGroup; SetValue(typeof(ManufacturingTemplateGroupLink), ref _TemplateGroup, nameof(TemplateGroup), value); var n = TemplateGroup; OnPropertyChanged(nameof(TemplateGroup), o, n); }
    }

    [PopupEditor(typeof(Product))]
    [EntityRelationship(DeleteAction.SetNull)]
    [EditorSequence(1)]
    public ProductLink? Product
    { 
        get { return GetValue<ProductLink?>(typeof(ProductLink), ref _Product, nameof(Product)); }
        set { if (Equals(_Product, value)) return; var o = Product; SetValue(typeof(ProductLink), ref _Product, nameof(Product), value); var n = Product; OnPropertyChanged(nameof(Product), o, n); }
    }
}
