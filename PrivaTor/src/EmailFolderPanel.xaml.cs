/*
 * Names the two root email folders, Inbox and Sent; Inbox is the default value 0.
 */
using ObmeLor.Core;
using ObmeLor.WPF;
using System.Windows;
using ObmeLor.Client;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using Syncfusion.Windows.Tools.Controls;
using ObmeLor.Wpf;
using MailKit;

namespace PrivaTor
{
    public enum EmailRootFolder
    {
        Inbox,
        Sent
    }
}
