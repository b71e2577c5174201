/*
 * Typed component interface whose Parent also serves the untyped Parent; setting it through the
 * base interface casts, which throws if the parent is not for T.
 */
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace ObmeLor.DynamicGrid
{
    public interface IDynamicGridUIComponent<T> : IDynamicGridUIComponent where T : BaseObject, new()
    {
        new IDynamicGridUIComponentParent<T> Parent { get; set; }
        IDynamicGridUIComponentParent IDynamicGridUIComponent.Parent
        {
            get => Parent;
            set => Parent = (IDynamicGridUIComponentParent<T>)value;
        }
    }

}
