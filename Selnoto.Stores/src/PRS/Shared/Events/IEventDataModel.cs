/*
 * Event data models resolve variables by name; the explicit IVariableProvider.TryGetValue forwards
 * to TryGetVariable. ChildEventDataModel checks its own Values first and then falls back to its
 * parent.
 */
using Expressive;

namespace PRS.Shared.Events;

public interface IEventDataModel : IVariableProvider
{
    public bool TryGetVariable(string name, out object? value);

    bool IVariableProvider.TryGetValue(string variableName, out object? value)
    {
        return TryGetVariable(variableName, out value);
    }

    /// <summary>
    /// Walks up the parents to the outermost model and throws if that model is not a T.
    /// </summary>
    public T RootModel<T>() where T : IEventDataModel
    {
        if (this is IChildEventDataModel childEventDataModel)
        {
            return childEventDataModel.Parent.RootModel<T>();
        }
        if (this is T z)
        {
            return z;
        }
        throw new Exception("Root model of wrong type; expected " + typeof(T).FullName + "; got " + GetType().FullName);
    }
}

public class ChildEventDataModel : IChildEventDataModel
{
    public IEventDataModel Parent { get; set; }
    public Dictionary<string, object?> Values { get; set; } = new();

    public ChildEventDataModel(IEventDataModel parent)
    {
        Parent = parent;
    }

    public bool TryGetVariable(string name, out object? value)
    {
        return Values.TryGetValue(name, out value) || Parent.TryGetVariable(name, out value);
    }

    public void Init(IEventData data)
    {
        return;
    }
}
