/*
 * Lets callers supply custom value nodes for the filter editor by subscribing to an event.
 * CreateCustomValueNode forwards its arguments to the subscribed handler, and HasCustomValue
 * reports whether a handler is attached.
 */
using System;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace ObmeLor.Wpf
{
    public class FilterEditorConfiguration : IFilterEditorConfiguration
    {
        public static FilterEditorConfiguration Default()
        {
            return new FilterEditorConfiguration();
        }

        public event CreateCustomValueNodeHandler OnCreateCustomValueNode;
        
        public delegate ICustomValueNode CreateCustomValueNodeHandler(
            Type T, 
            string propertyName, 
            FilterEditorOperator op, 
            CustomFilterValue value);

        public bool HasCustomValue => OnCreateCustomValueNode != null;

        public ICustomValueNode CreateCustomValueNode(
            Type T, 
            string propertyName,
            FilterEditorOperator op, 
            CustomFilterValue value)
        {
            // Returns null when nothing is subscribed; with several handlers, the multicast
            // delegate yields only the last handler's result.
            return OnCreateCustomValueNode?.Invoke(T, propertyName, op, value);
        }
    }
}
