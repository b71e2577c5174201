/*
 * Gives layout elements a typed Properties object, saved as one serialized string under the
 * "Properties" key and rebuilt from it on load, after the base class's own properties.
 */
namespace ObmeLor.Core;

public abstract class DFLayoutElement : DFLayoutControl
{
}

public abstract class DFLayoutElement<TProperties> : DFLayoutElement
{
    private TProperties? _properties;

    [NullEditor]
    public TProperties? Properties
    {
        get => _properties;
        set => Set(ref _properties, value);
    }
    
    protected override void LoadProperties()
    {
        base.LoadProperties();
        Properties = Serialization.Deserialize<TProperties?>(GetProperty<string>("Properties", ""))!;
    }

    protected override void SaveProperties()
    {
        base.SaveProperties();
        SetProperty("Properties", Serialization.Serialize(Properties)!);
    }
}
