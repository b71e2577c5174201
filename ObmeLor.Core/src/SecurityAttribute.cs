/*
 * Ties a property to a security descriptor type and the Editable level to apply, which is Hidden
 * by default. The constructor rejects types that do not implement ISecurityDescriptor. The three
 * subclasses build the generic view, edit or delete descriptor for the entity type they are given.
 */
using System;

namespace ObmeLor.Core
{
    // Used to mark a property as requiring a security descriptor to view/edit.
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = true)]
    public class SecurityAttribute : Attribute
    {
        public Type? SecurityDescriptor { get; set; }
        public Editable Editable { get; set; } = Editable.Hidden;

        private SecurityAttribute()
        {
        }

        public SecurityAttribute(Type securityDescriptor)
        {
            if (!securityDescriptor.GetInterfaces().Contains(typeof(ISecurityDescriptor)))
            {
                throw new Exception(securityDescriptor.EntityName() + " is not a valid security descriptor!");
            }

            SecurityDescriptor = securityDescriptor;
        }

        /// <summary>
        /// The clone repeats the interface check, then copies the descriptor and the Editable
        /// level. It always returns a plain SecurityAttribute, even when cloning a subclass.
        /// </summary>
        public virtual SecurityAttribute Clone() => new SecurityAttribute(SecurityDescriptor!)
        {
            SecurityDescriptor = SecurityDescriptor,
            Editable = Editable
        };
    }

    public class CanViewAttribute : SecurityAttribute
    {
        /// <summary>
        /// For example, CanView(typeof(Job)) stores CanView&lt;Job&gt; as the descriptor.
        /// </summary>
        public CanViewAttribute(Type TEntity) : base(typeof(CanView<>).MakeGenericType(TEntity))
        {
        }
    }

    public class CanEditAttribute : SecurityAttribute
    {
        public CanEditAttribute(Type TEntity) : base(typeof(CanEdit<>).MakeGenericType(TEntity))
        {
        }
    }

    public class CanDeleteAttribute : SecurityAttribute
    {
        public CanDeleteAttribute(Type TEntity) : base(typeof(CanDelete<>).MakeGenericType(TEntity))
        {
        }
    }
}
