/*
 * An object held inside a parent object. It records its parent and the path it sits under, and
 * uses sub-object versions of original-value and loaded-column tracking. When one of its
 * properties changes, it passes the change up to the parent with the path prefixed, then updates
 * any linked property.
 */
using System;

namespace ObmeLor.Core
{
    public abstract class EnclosedEntity : BaseObject, IEnclosedEntity
    {
        private BaseObject? _linkedParent;
        private String? _linkedPath;



        public void SetLinkedParent(BaseObject parent)
        {
            _linkedParent = parent;
        }

        public void SetLinkedPath(string path)
        {
            _linkedPath = path;
        }

        protected override IOriginalValues CreateOriginalValues()
        {
            return new SubObjectOriginalValues(this);
        }

        protected override ILoadedColumns CreateLoadedColumns() => new SubObjectLoadedColumns(this);

        public BaseObject? GetLinkedParent()
        {
            return _linkedParent;
        }

        public string? GetLinkedPath()
        {
            return _linkedPath;
        }
        

        protected override void DoPropertyCascaded(string name, object before, object after)
        {
            // For example, a change to Notes on an object at path "Problem" reaches the parent as
            // "Problem.Notes".
            LinkedProperties.GetParent(this)?.CascadePropertyChanged($"{LinkedProperties.GetPath(this)}.{name}", before, after);
            
            if (LinkedProperties.Find(this, name, out var link, out var value))
            {
                link.Update(this, value);
            }
        }
    }
}
