/*
 * Code-behind for a user control that takes a changed field name and forwards it to the view
 * model, but only when the data context implements the host view-model interface.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PRS.Avalonia.DigitalForms;

public partial class DigitalFormsHostView : UserControl
{
    public DigitalFormsHostView()
    {
        this.InitializeComponent();
    }
    
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
    }
    
    /// <summary>
    /// Does nothing when the data context is null or is not an IDigitalFormsHostViewModel.
    /// </summary>
    private void FormViewer_FieldChanged(string fieldName)
    {
        if (this.DataContext is IDigitalFormsHostViewModel viewModel)
        {
            viewModel.FieldChanged(fieldName);
        }
    }
}
