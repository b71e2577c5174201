/*
 * Holds a variable name and its Type as an IEventVariable, both set by the constructor.
 */
namespace PRS.Shared.Events;

public class ListEventVariable : IEventVariable
{
    public string Name { get; set; }
    public Type Type { get; set; }

    public ListEventVariable(string name, Type type)
    {
        this.Name = name;
        this.Type = type;
    }
}
