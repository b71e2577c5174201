using System.Collections.Generic;

namespace ObmeLor.DynamicGrid;

/// <summary>
/// A node of the expression editor's variable tree: Name is the full path that is inserted,
/// Display the last part shown.
/// </summary>
public class ExpressionEditorVariable
{
    public ExpressionEditorVariable(string name, string display, List<ExpressionEditorVariable> childVariables)
    {
        Name = name;
        Display = display;
        ChildVariables = childVariables;
    }

    public string Name { get; }

    public string Display { get; }

    public List<ExpressionEditorVariable> ChildVariables { get; }

    public bool HasChildren => ChildVariables.Count > 0;
}
