/*
 * Employee roster grid whose editor form is widened when the user holds the split-shift
 * permission.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor.Panels.Employees
{
    public class EmployeeRosterGrid : DynamicDataGrid<EmployeeRoster>
    {
        public EmployeeRosterGrid()
        {
        }
        public override void InitialiseEditorForm(IDynamicEditorForm editor, EmployeeRoster[] items,
            Func<Type, CoreTable> pageDataHandler = null, bool preloadPages = false)
        {
            // Base setup runs first, then the width is set to 780 with the permission or 550
            // without; the cast expects the editor to be a FrameworkElement.
            base.InitialiseEditorForm(editor, items, pageDataHandler, preloadPages);
            (editor as System.Windows.FrameworkElement).Width = Security.IsAllowed<AllowEmployeeRosterSplitShifts>() ? 780 : 550;
        }
    }
}
