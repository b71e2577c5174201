/*
 * Turns a lookup generator class, given by its type, into lookup values for an editor. The
 * constructor rejects any type that does not implement ILookupGenerator. The first call to Values
 * creates one generator from the items passed at that moment and forwards this editor's before and
 * after events into it. Later calls reuse that generator until Clear drops it.
 */
using System;
using System.Linq;

namespace ObmeLor.Core
{
    public abstract class BaseComboEditor : StaticLookupEditor
    {
        public event GenerateLookupsHandler? OnBeforeGenerateLookups;
        public event GenerateLookupsHandler? OnAfterGenerateLookups;

        protected ILookupGenerator? _generator;

        public BaseComboEditor(Type generator) : base(generator)
        {
            if (!generator.GetInterfaces().Contains(typeof(ILookupGenerator)))
            {
                throw new Exception(generator.EntityName() + " is not a valid Lookup Generator");
            }
        }

        public override CoreTable Values(string columnname, BaseObject[]? items = null)
        {
            // The key column is named after the last dotted part, so "Job.Status" gives a column
            // called "Status".
            var propertyname = columnname.Split('.').Last();

            if (_generator == null)
            {
                // Only the items from the first call reach the generator; items passed on later
                // calls are ignored until Clear runs.
                _generator = Activator.CreateInstance(Type!, new object?[] { items }) as ILookupGenerator;
                // The handlers are copied as they stand now, so handlers added to this editor
                // afterwards reach the generator only after Clear and a new Values call.
                _generator!.OnBeforeGenerateLookups += OnBeforeGenerateLookups;
                _generator.OnAfterGenerateLookups += OnAfterGenerateLookups;
            }

            return _generator!.AsTable(propertyname);
        }

        public override void Clear() => _generator = null;

        protected BaseComboEditor? CloneBaseComboEditor()
        {
            var editor = CloneStaticLookupEditor() as BaseComboEditor;
            editor!.OnBeforeGenerateLookups = OnBeforeGenerateLookups;
            editor.OnAfterGenerateLookups = OnAfterGenerateLookups;
            // The clone shares this generator instance rather than building its own.
            editor._generator = _generator;
            return editor;
        }
    }
}
