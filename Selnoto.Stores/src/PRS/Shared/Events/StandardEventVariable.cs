/*
 * Pairs a variable name with its Type as an IEventVariable, both set at construction.
 */
namespace PRS.Shared.Events;

public class StandardEventVariable : IEventVariable
{
    public string Name { get; set; }
    public Type Type { get; set; }

    public StandardEventVariable(string name, Type type)
    {
        Name = name;
        Type = type;
    }
}
