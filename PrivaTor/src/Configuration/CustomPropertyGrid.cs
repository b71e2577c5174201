/*
 * A grid of CustomProperty records with Class and Type hidden from view. Validation refuses any
 * save where a Class, Name or Type is blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.DynamicGrid;

using Selnoto.Classes;
using PRS.Shared;

namespace PrivaTor.Configuration
{
    class CustomPropertyGrid : DynamicDataGrid<CustomProperty>
    {
        protected override void Init()
        {
            base.Init();
            HiddenColumns.Add(x => x.Class);
            HiddenColumns.Add(x => x.Type);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
        }

        protected override void DoValidate(CustomProperty[] items, List<string> errors)
        {
            base.DoValidate(items, errors);

            // Each check adds at most one message, however many items fail it. For example, three
            // items with blank names produce a single "[Name]" error.
            if (items.Any(x => String.IsNullOrWhiteSpace(x.Class)))
                errors.Add("[Class] must not be blank!");
            if (items.Any(x => String.IsNullOrWhiteSpace(x.Name)))
                errors.Add("[Name] must not be blank!");
            if (items.Any(x => String.IsNullOrWhiteSpace(x.Type)))
                errors.Add("[Type] must not be blank!");
        }

    }
}
