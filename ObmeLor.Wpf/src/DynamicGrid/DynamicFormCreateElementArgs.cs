/*
 * Holds a layout element and a name as read-only event data, both set once through the
 * constructor.
 */
using System;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    public class DynamicFormCreateElementArgs : EventArgs
    {
        public DynamicFormCreateElementArgs(DFLayoutElement element, String name)
        {
            Element = element;
            Name = name;
        }

        public DFLayoutElement Element { get; }
        public string Name { get; }
    }
}
