/*
 * Hosts the template grid for a given data model and loads it as soon as the window is built.
 */
using System.Windows;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace PrivaTor;

public partial class DataModelTemplateForm: ThemableWindow
{
    public DataModelTemplateForm(DataModel model)
    {
        InitializeComponent();
        Templates.Model = model;
        Templates.Refresh(true, true);
    }
}
