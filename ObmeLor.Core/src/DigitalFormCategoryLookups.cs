/*
 * Builds the AppliesTo choices for digital forms: the constructor adds one value for each pair
 * from Lookups, taken from generic arguments of IDigitalForm-derived interfaces on entity types.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ObmeLor.Core;

namespace ObmeLor.Core;

public class DigitalFormCategoryLookups : LookupGenerator<object>
{
    public static IEnumerable<Type> FormTypes
    {
        get
        {
            // The filtered type list is computed on first access and then reused from the static
            // field.
            _formTypes ??= CoreUtils.Entities
                .Where(x => CoreUtils.HasInterface<IDigitalForm>(x))
                .ToArray();

            return _formTypes;
        }
    }
    
    public DigitalFormCategoryLookups(object[] items = null) : base(items)
    {
        foreach(var (name, caption) in Lookups())
        {
            AddValue(name, caption);
        }
    }

    public Dictionary<string, string> Lookups()
    {
        var lookups = new Dictionary<string, string>();

        foreach (var formType in FormTypes)
        {
            var genericInterfaces = formType.GetInterfaces().Where(x => CoreUtils
                    .Contains(x.GetInterfaces(), typeof(IDigitalForm))
                && x.IsGenericType);

            foreach (var genericInterface in genericInterfaces)
            {
                var arguments = genericInterface.GenericTypeArguments;
                foreach (var argument in arguments)
                {
                    // Keys are the last dot-separated part of the entity name, e.g. "A.B.Job"
                    // gives "Job"; a repeated key keeps the caption written last.
                    lookups[CoreUtils.EntityName(argument).Split('.').Last()] =
                        CoreUtils.GetCaption(argument);
                }
            }
        }

        return lookups;
    }
    static Type[] _formTypes;
}
