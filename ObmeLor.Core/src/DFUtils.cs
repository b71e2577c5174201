/*
 * Finds form field types, the converters between them and the form instance type for each entity
 * by reflection over CoreUtils.Entities, and caches each result in a static field on first use.
 * Converter discovery is built on the non-obsolete field types, and both converter and form
 * instance maps are keyed through generic interface and superclass arguments, so a type whose
 * arguments do not resolve is dropped rather than reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Clients;

namespace ObmeLor.Core;

public static partial class DFUtils
{
    private static List<Type>? _fieldTypes;
    public static List<Type> GetFieldTypes(bool includeObsolete = false)
    {
        

        // Discovery runs only on the first call, so types added to CoreUtils.Entities afterwards
        // are not picked up.
        if (_fieldTypes == null)
        {
            _fieldTypes = CoreUtils.Entities
                .Where(x => x.IsClass && !x.IsGenericType)
                .Where(CoreUtils.HasInterface<IDFLayoutFormField>)
                .ToList();
        }

        if (!includeObsolete)
        {
            return _fieldTypes
                .Where(x => !CoreUtils.HasInterface<IDFLayoutObsoleteField>(x))
                .ToList();
        }
        else
        {
            // With includeObsolete the cached list itself is returned rather than a filtered copy.
            return _fieldTypes;
        }
    }

    public static Type? GetFieldType(string typeName)
    {
        // Full type names are tried first, across obsolete field types too, so the name of an
        // obsolete field type still resolves.
        var value = GetFieldTypes(true).Where(x => x.FullName == typeName).FirstOrDefault();
        if (value != null)
        {
            return value;
        }
        // Otherwise the name is read as a DigitalFormVariableType member; this TryParse is
        // case-sensitive and also accepts numeric text, and a value with no case below falls to
        // default and yields null.
        if (Enum.TryParse<DigitalFormVariableType>(typeName, out var type))
        {
            switch (type)
            {
                case DigitalFormVariableType.String:
                    return typeof(DFLayoutStringField);
                case DigitalFormVariableType.Boolean:
                    return typeof(DFLayoutBooleanField);
                case DigitalFormVariableType.Integer:
                    return typeof(DFLayoutIntegerField);
                case DigitalFormVariableType.Double:
                    return typeof(DFLayoutDoubleField);
                case DigitalFormVariableType.Date:
                    return typeof(DFLayoutDateField);
                case DigitalFormVariableType.Time:
                    return typeof(DFLayoutTimeField);
                case DigitalFormVariableType.Choice:
                    return typeof(DFLayoutOptionField);
                case DigitalFormVariableType.Lookup:
                    return typeof(DFLayoutLookupField);
                case DigitalFormVariableType.SignaturePad:
                    return typeof(DFLayoutSignaturePad);
                case DigitalFormVariableType.EmbeddedImage:
                    return typeof(DFLayoutEmbeddedImage);
                case DigitalFormVariableType.MultiImage:
                    return typeof(DFLayoutMultiImage);
                default:
                    break;
            }
        }
        return null;
    }

    private static Dictionary<Type, List<Tuple<Type, Type>>> FieldConverters
    {
        get
        {
            if (_fieldConverters == null)
            {
                // Keyed by each non-obsolete field type's properties type; field types without one
                // are dropped, and two sharing a properties type would make ToDictionary throw.
                var fieldTypes = GetFieldTypes().Select(x =>
                {
                    var propertyType = DigitalFormVariable.GetPropertiesType(x);
                    if (propertyType == null)
                        return null;
                    return new Tuple<Type, Type>(propertyType, x);
                }).NotNull().ToDictionary(x => x.Item1, x => x.Item2);
                
                _fieldConverters = CoreUtils.Entities.Where(x => CoreUtils.HasInterface<IDFLayoutFieldConverter>(x) && !x.IsGenericType && !x.IsAbstract).Select(x =>
                {
                    // The converter's first and third generic arguments are its source and
                    // destination properties types; both are mapped back to field types, and a
                    // converter with either side unmapped is skipped.
                    var definition = CoreUtils.GetInterfaceDefinition(x, typeof(IDFLayoutFieldConverter<,,,>));
                    if (definition == null)
                        return null;
                    var sourcePropertyType = definition.GenericTypeArguments[0];
                    var destinationPropertyType = definition.GenericTypeArguments[2];
                    if (!fieldTypes.TryGetValue(sourcePropertyType, out var sourceFieldType) ||
                        !fieldTypes.TryGetValue(destinationPropertyType, out var destinationFieldType))
                        return null;
                    return new Tuple<Type, Type, Type>(sourceFieldType, destinationFieldType, x);
                }).NotNull().GroupByDictionary(x => x.Item1, x => new Tuple<Type, Type>(x.Item2, x.Item3));
            }

            return _fieldConverters;
        }
    }

    private static Dictionary<Type, List<Tuple<Type, Type>>>? _fieldConverters;
    /// <summary>
    /// Returns (destination field type, converter type) pairs for a source field type, or an empty
    /// sequence when it has none.
    /// </summary>
    public static IEnumerable<(Type, Type)> GetFieldConverters(this Type from)
    {
        
            if (FieldConverters.TryGetValue(from, out var result))
            {
                return result.Select(x => (x.Item1, x.Item2));
            }
        return Enumerable.Empty<(Type, Type)>();
    }

    private static Dictionary<string, Tuple<Type, Type>>? _formInstanceTypes;
    /// <summary>
    /// Keyed by the entity class's short Name, with the form instance type and the entity type as
    /// value.
    /// </summary>
    private static Dictionary<string, Tuple<Type, Type>> FormInstanceTypes
    {
        get
        {
            _formInstanceTypes ??= CoreUtils.Entities.Where(CoreUtils.HasInterface<IDigitalFormInstance>)
                    .Select(x =>
                    {
                        var definition = CoreUtils.GetInterfaceDefinition(x, typeof(IDigitalFormInstance<>));
                        if (definition != null)
                        {
                            // The entity is found in two steps: the IDigitalFormInstance<TLink>
                            // argument gives the link type, and its EntityLink<TEntity> superclass
                            // gives the entity; a type failing either step is left out, and two
                            // entities with the same Name would make ToDictionary throw.
                            var linkType =
                                CoreUtils.GetSuperclassDefinition(definition.GenericTypeArguments[0],
                                    typeof(EntityLink<>));
                            if (linkType != null)
                            {
                                var entityType = linkType.GenericTypeArguments[0];
                                return new Tuple<string, Type, Type>(entityType.Name, x, entityType);
                            }
                        }

                        return null;
                    }).Where(x => x != null).ToDictionary(x => x!.Item1, x => new Tuple<Type, Type>(x!.Item2, x.Item3));
        
            return _formInstanceTypes;
        }
    }

    public static IEnumerable<Type> GetFormInstanceTypes()
    {
        return FormInstanceTypes.Select(x => x.Value.Item1);
    }
    
    /// <summary>
    /// An AppliesTo value matches by entity short name; an unknown name gives null.
    /// </summary>
    public static Type? GetFormInstanceType(this string appliesTo)
    {
        if (FormInstanceTypes.TryGetValue(appliesTo, out var tuple))
        {
            return tuple.Item1;
        }

        return null;
    }
}
