/*
 * Marks security descriptors with the scopes they apply to, and derives a descriptor's display
 * group, code and description from its type by reflection.
 */
using System;
using System.Linq;

namespace ObmeLor.Core
{

    public class SecurityDescriptorScopeAttribute : Attribute
    {
        public SecurityDescriptorScopeAttribute(params SecurityDescriptorScope[] scopes)
        {
            Scopes = scopes;
        }

        public SecurityDescriptorScope[] Scopes { get; }

        /// <summary>
        /// A null Scopes array, possible when null is passed explicitly, counts as having no scope.
        /// </summary>
        public bool HasScope(SecurityDescriptorScope scope)
        {
            return Scopes != null && Scopes.Contains(scope);
        }
    }

    public static class SecurityDescriptorUtils
    {
        public static string Type(Type type)
        {
            // Groups a descriptor under the first generic argument of its base class, shown by
            // that type's inherited Caption text or else its entity name. For example, a base of
            // CanView<SecurityGroup> gives SecurityGroup. Types whose base has no generic argument
            // fall under General.
            type = type.BaseType?.GetGenericArguments().FirstOrDefault();
            if (type != null)
            {
                var caption = type.GetCustomAttributes(typeof(Caption), true).FirstOrDefault() as Caption;
                if (caption == null)
                {
                    return CoreUtils.EntityName(type);
                }

                return caption.Text;
            }

            return "General";
        }

        public static string Code(Type type)
        {
            // Keeps only the text after the last dot of the entity name.
            return CoreUtils.EntityName(type).Split('.').Last();
        }

        public static string Description(Type type)
        {
            var caption = type.GetCustomAttributes(typeof(Caption), true).FirstOrDefault() as Caption;
            if (caption == null)
            {
                return CoreUtils.EntityName(type);
            }

            return caption.Text;
        }
    }
}
