/*
 * Base for serializable objects holding a LINQ expression over T, stored as a string under the
 * "Expression" key. Subclasses add their own data through Serialize and Deserialize, which the
 * base calls after handling the expression in GetObjectData and in the deserialization
 * constructor.
 */
using System;
using System.Runtime.Serialization;

namespace ObmeLor.Core
{
    [Serializable]
    public abstract class SerializableExpression<T> : ISerializable
    {
        public System.Linq.Expressions.Expression Expression { get; set; }
        
        public abstract void Serialize(SerializationInfo info, StreamingContext context);

        public abstract void Deserialize(SerializationInfo info, StreamingContext context);
        
        /// <summary>
        /// Runtime deserialization constructor: rebuilds the expression from its string before
        /// Deserialize runs, so subclasses can rely on Expression being set.
        /// </summary>
        protected SerializableExpression(SerializationInfo info, StreamingContext context)
        {
            var exprstr = (String)info.GetValue("Expression", typeof(String));
            Expression = CoreUtils.StringToExpression(exprstr);
            Deserialize(info, context);
        }

        public SerializableExpression(System.Linq.Expressions.Expression expression)
        {
            Expression = expression;
        }
        
        public SerializableExpression(System.Linq.Expressions.Expression<Func<T, object>> expression)
        {
            Expression = CoreUtils.ExtractMemberExpression(expression);
        }

        /// <summary>
        /// With no argument, the expression is the bare parameter x of type T.
        /// </summary>
        public SerializableExpression()
        {
            Expression = System.Linq.Expressions.Expression.Parameter(typeof(T), "x");
        }

        public SerializableExpression(string property)
        {
            Expression = CoreUtils.GetMemberExpression(typeof(T), property);
        }

        /// <summary>
        /// Shares the other instance's expression object rather than building a new one.
        /// </summary>
        public SerializableExpression(SerializableExpression<T> other)
        {
            Expression = other.Expression;
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Expression", CoreUtils.ExpressionToString(typeof(T), Expression));
            Serialize(info, context);
        }

        public override String ToString()
        {
            // A null Expression yields an empty string instead of reaching the converter.
            if (Expression == null)
            {
                return "";
            }
            return CoreUtils.ExpressionToString(typeof(T), Expression);
        }

    }
}
