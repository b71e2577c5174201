/*
 * User configuration that remembers whether the details area is visible; a new instance defaults
 * to visible.
 */
using Selnoto.Classes;

using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.Wpf.Editors;

using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;

namespace PrivaTor;

public class JobDocumentSetTreeSettings : IUserConfigurationSettings
{
    public bool DetailsVisible { get; set; }

    public JobDocumentSetTreeSettings()
    {
        DetailsVisible = true;
    }

}
