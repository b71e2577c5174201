/*
 * Describes one column of a SQLTableDefinition. FullName is the column name prefixed by the link
 * names of its enclosing joined tables, and ToString returns it.
 */
namespace ObmeLor.Core;

public class SQLFieldDefinition
{
    public SQLTableDefinition Parent { get; private set; }
    public string ColumnName { get; private set; }
    public string FullName { get; private set; }
    public IFormula Formula { get; set; }

    public SQLFieldDefinition(SQLTableDefinition parent, string columnName, IFormula formula)
    {
        Parent = parent;
        ColumnName = columnName;
        FullName = ColumnName;
        SQLTableDefinition tblparent = parent;
        // Link names are prepended until a table with an empty LinkName is reached, which is the
        // root. For example, column "Code" in a join linked as "Region" inside a join linked as
        // "Customer" gives "Customer.Region.Code".
        while (tblparent != null && !string.IsNullOrWhiteSpace(tblparent.LinkName))
        {
            FullName = tblparent.LinkName + "." + FullName;
            tblparent = tblparent.Parent;
        }

        // The formula argument is stored here, so Formula holds the definition passed in.
        Formula = formula;
    }

    public override string ToString()
    {
        return FullName;
    }    
}
