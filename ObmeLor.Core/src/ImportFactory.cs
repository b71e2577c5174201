/*
 * Turns an entity type's schema properties into a default list of import or export mappings, and
 * builds configured importers. ExtractMappings walks the properties in page and sequence order and
 * filters them by editor and mapping direction. It then lets a type-specific
 * IImportMappingGenerator adjust the list, which GetGenerator finds through a lazily built, shared
 * type map. Register keeps a shared list of importer definitions. Create closes a definition's
 * generic importer type over an entity type and copies width, settings and header options from the
 * stored Importer record.
 */
using System.Diagnostics.CodeAnalysis;

namespace ObmeLor.Core;

public static class ImportFactory
{
    /// <summary>
    /// Maps an entity type to the class that generates mappings for it; it stays null until the
    /// first GetGenerator call fills it.
    /// </summary>
    private static Dictionary<Type, Type>? _generators;

    public static ImportDefinition[] Definitions => _definitions.ToArray();
    
    private static IImportMappingGenerator? GetGenerator(Type type) {
        if (_generators == null) {
            // The key is the generic argument of the IImportMappingGenerator<> interface each
            // class implements; ToDictionary throws if two classes target the same type.
            _generators = 
                CoreUtils.Entities.Where(x => x.IsClass == true && x.IsGenericType == false && CoreUtils.HasInterface(x, typeof(IImportMappingGenerator<>)))
                    .ToDictionary(x => CoreUtils.GetInterfaceDefinition(x, typeof(IImportMappingGenerator<>))!.GenericTypeArguments[0], x => x);
        }
            
        if (_generators.TryGetValue(type, out var generator)) {
            // A new generator is created on every call, so generator classes need a parameterless
            // constructor.
            return Activator.CreateInstance(generator) as IImportMappingGenerator;
        }
        else {
            return null;
        }
    }

    public static List<ImportMapping> GenerateMappings(Type t, List<ImportMapping> mappings, ImportMappingType importType)
    {
        var generator = GetGenerator(t);
        // Types without a generator get their mapping list back unchanged.
        return generator == null ? mappings : generator.GenerateMappings(mappings, importType);
    }

    public static IEnumerable<ImportMapping> ExtractMappings(Type type, ImportMappingType Import)
    {
        var result = new List<ImportMapping>();

        // Properties are grouped by page, with properties that have no page name first, then
        // ordered by sequence within a page; for example, pages "", "Details" and "Address" sort
        // as "", "Address", "Details".
        var properties = DatabaseSchema.Properties(type).OrderBy(x => x.Page, 
            Comparer<string>.Create((x, y) => {
                var result = x.CompareTo(y);
                if (result == 0) return 0;
                if (x.Equals("")) return -1;
                if (y.Equals("")) return 1;
                return result;
            })
        ).ThenBy(x => x.PropertySequence());
        
        foreach (var property in properties)
        {
            // Properties with no editor, or a NullEditor, are never offered for mapping, and
            // calculated properties appear only in exports.
            if (property.Editor == null || property.Editor is NullEditor)
                continue;
            if (property.IsCalculated && Import != ImportMappingType.Export)
                continue;

            var enabled = true;            
            var key = property.Editor is UniqueCodeEditor;
            var lookup = ImportLookupType.None;
            
            // On import, a nested property under an entity link is dropped unless it is a
            // CodeEditor whose direct parent is itself an entity link and that parent is not
            // nested under another link. For example, with Customer a top-level link,
            // "Customer.Code" is kept as a Restrict lookup, while "Customer.Name" is dropped.
            if (Import == ImportMappingType.Import && property.Name.Split('.').Length > 1 && property.HasParentEntityLink())
            {
                enabled = false;
                if (property.Editor is CodeEditor && property.Parent.IsEntityLink == true && property.Parent.HasParentEntityLink() == false)
                {
                    lookup = ImportLookupType.Restrict;
                    enabled = true;
                } 
            }

            if (enabled)
            {
                var mapping = new ImportMapping
                {
                    Property = property.Name,
                    Field = "",
                    Constant = "",
                    Lookup = lookup,
                    Key = key
                };
                result.Add(mapping);
            }
        }

        // The collected list passes through any type-specific generator before it is returned.
        return GenerateMappings(type, result,Import);
    }

    private static bool IsNestedEntityLink(Type type, string property)
    {
        if (string.IsNullOrWhiteSpace(property))
        {
            return false;
        }

        var parentName = string.Join(".", property.Split('.').Reverse().Skip(1).Reverse());
        if (!string.IsNullOrEmpty(parentName))
        {
            if (CoreUtils.GetProperty(type, parentName).PropertyType.GetInterfaces()
                .Contains(typeof(IEntityLink)))
            {
                return true;
            }

            return IsNestedEntityLink(type, parentName);
        }
        else
        {
            return false;
        }
    }

    private static readonly List<ImportDefinition> _definitions = new();
    
    public static void Register(Type type,string description, string filter)
    {
        // Types already registered are ignored, so the first description and filter stay in place.
        if (!_definitions.Any(x => x.Type.Equals(type)))
            _definitions.Add(new ImportDefinition(type, description, filter));
    }

    private static int[] ExtractColumnWidths(string? widths)
    {
        if (string.IsNullOrWhiteSpace(widths))
        {
            return new[] { 1024 };
        }
        try
        {
            // "10,20,30" gives [10, 20, 30]; a blank value, or any part that is not a valid
            // integer such as "10,x", falls back to a single 1024-wide column.
            return widths.Split(',').Select(int.Parse).ToArray();
        }
        catch
        {
            return new[] { 1024 };
        }
    }

    public static IImporter Create(ImportDefinition definition, Type type, Importer importer)
    {
        // definition.Type is an open generic importer; for example, TabImporter<> with Customer
        // becomes TabImporter<Customer>.
        var instance = Activator.CreateInstance(definition.Type.MakeGenericType(type)) as IImporter;
        if (instance is IFixedWidthImporter fixedWidthImporter)
        {
            fixedWidthImporter.ColumnWidths = ExtractColumnWidths(importer.ColumnWidths);
        }

        if (instance is ISettingsImporter settingsImporter && !CoreUtils.IsNullOrWhiteSpace(importer.Settings))
        {
            // The stored settings text is read into the concrete settings type that the importer
            // reports.
            var settings = Serialization.Deserialize(settingsImporter.SettingsType, importer.Settings, false);
            if(settings != null) settingsImporter.SetSettings(settings);
        }
        instance.HasHeader = importer.HasHeader;
        // A stored header row count of zero or less is raised to 1.
        instance.HeaderRow = Math.Max(1, importer.HeaderRows);
        return instance;
    }
}
