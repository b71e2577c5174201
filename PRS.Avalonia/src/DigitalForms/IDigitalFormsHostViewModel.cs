/*
 * View-model contract for hosting a digital form instance with its parent entity, layout, tabs and
 * documents. The host receives LoadValues, SaveValues and Validate callbacks through set-only
 * properties and is told of each field change by field name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ObmeLor.Core;
namespace PRS.Avalonia.DigitalForms
{
    public interface IDigitalFormsHostViewModel : INotifyPropertyChanged
    {
        Entity? Parent { get; }
        IDigitalFormInstance Form { get; }
        DFLayout? Layout { get; }
        bool ReadOnly { get; }

        int SelectedTab { get; set; }
        bool HasDocuments { get; }
        DigitalFormViewer? Viewer { get; }
        DigitalFormDocumentModel? Documents { get; }
        
        Action<DFLoadStorage> LoadValues { set; }
        Func<DFSaveStorage> SaveValues { set; }
        
        Func<List<string>> Validate { set; }

        void FieldChanged(string fieldName);
    }
}
