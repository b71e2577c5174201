/*
 * Placeholder editor with no control: Value reads null, ignores writes.
 */
namespace ObmeLor.DynamicGrid;

public class EmptyValueNode : ValueNode
{
    public override object? Value { get => null; set { } }
    public override bool IsEnabled { get; set; }
}
