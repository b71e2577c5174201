/*
 * Column contract whose base Name maps to Property by default, with a settable property definition
 * replacing the base one.
 */
namespace ObmeLor.Core;

public interface IColumn: IBaseColumn
{
    string IBaseColumn.Name => Property;
    
    string Property { get; set; }
    
    new IProperty PropertyDefinition { get; set; }
}
