/*
 * Supplies a combo lookup of source field names from the static Fields array, which is shared by
 * every instance and must be set before lookups are generated.
 */
namespace ObmeLor.Core;

public class ImportFieldGenerator: LookupGenerator<string>
{
    static ImportFieldGenerator()
    {
        Fields = Array.Empty<string>();
    }
    public ImportFieldGenerator(string[] items) : base(items)
    {
    }

    public static string[] Fields { get; set; }

    protected override void DoGenerateLookups()
    {
        Clear();
        foreach (var field in Fields)
        {
            // Each field name serves as both the stored value and the displayed text.
            AddValue(field, field);
        }
    }
    
}
