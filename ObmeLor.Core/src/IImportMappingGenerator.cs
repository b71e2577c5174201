using System.Collections.Generic;

namespace ObmeLor.Core;

/// <summary>
/// Builds import mappings from the existing mappings for the given kind of import.
/// </summary>
public interface IImportMappingGenerator
{
    List<ImportMapping> GenerateMappings(List<ImportMapping> mappings, ImportMappingType importType);
}

/// <summary>
/// Builds import mappings for entity type T.
/// </summary>
public interface IImportMappingGenerator<T> : IImportMappingGenerator
{
}
