using System;

namespace ObmeLor.Core
{
    /// <summary>
    /// An attribute used to compliment entities, allowing for complex calcalations on properties.
    /// </summary>
    public class ComplexFormulaAttribute : Attribute
    {
        public IComplexFormulaGenerator Generator { get; }


        /// <summary>
        /// The generator type is instantiated here, so it needs a public parameterless constructor;
        /// any other type makes attribute construction throw.
        /// </summary>
        public ComplexFormulaAttribute(Type generator)
        {
            if (Activator.CreateInstance(generator) is IComplexFormulaGenerator generatorInstance)
                Generator = generatorInstance;
            else
                throw new Exception(
                    $"{nameof(ComplexFormulaAttribute)}: {generator} is not a {typeof(IComplexFormulaGenerator)}!");
        }
    }
}
