/*
 * Opens the web template editor and loads its WebTemplates grid once the XAML has created it.
 */
using System.Windows;

namespace PRSServer.Forms
{
    public partial class WebTemplateEditor
    {
        public WebTemplateEditor()
        {
            InitializeComponent();
            WebTemplates.Refresh(true, true);
        }
    }
}
