/*
 * Milestone grid whose editor handler makes the Issued and Closed columns editable only for users
 * granted CanEditJobDocumentSetMileStoneDates.
 */
using ObmeLor.DynamicGrid;
using System;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PrivaTor
{
    public class JobDocumentSetMileStoneGrid : DynamicDataGrid<JobDocumentSetMileStone>
    {
        private void OnOnCustomiseEditor(IDynamicEditorForm sender, JobDocumentSetMileStone[] items, DynamicGridColumn column, BaseEditor editor)
        {
            if (string.Equals(column.ColumnName, "Issued") || string.Equals(column.ColumnName, "Closed"))
            {
                editor.Editable = Security.IsAllowed<CanEditJobDocumentSetMileStoneDates>() ? Editable.Yes : Editable.No;
            }
        }
    }
}
