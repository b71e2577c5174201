/*
 * Window whose whole content is a template grid built in code for a given data model and refreshed
 * at once.
 */
using ObmeLor.Core;
using ObmeLor.Wpf;
using System.Windows;

namespace PrivaTor
{
    public class EmailTemplateManagerWindow : ThemableWindow
    {

        public EmailTemplateManagerWindow(DataModel model)
        {
            var Templates = new DataModelTemplateGrid()
            {
                Model = model
            };

            Templates.Refresh(true, true);

            this.Content = Templates;

        }

    }
}
