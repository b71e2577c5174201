/*
 * Configures a filter editor. CreateCustomValueNode receives type, property, operator and current
 * value, and may return null.
 */
using ObmeLor.Core;
using System;
using ObmeLor.DynamicGrid;

namespace ObmeLor.Wpf
{
    
    public interface IFilterEditorConfiguration
    {
        bool HasCustomValue { get; }

        ICustomValueNode? CreateCustomValueNode(Type T, string propertyName, FilterEditorOperator op, CustomFilterValue? value);
    }
}
