/*
 * Lists the three results a failed-connection window can return: retry, configure or quit.
 */
using PrivaTor.Forms;
using System.Windows;

namespace PrivaTor.Forms
{
    public enum ConnectionFailedWindowResult
    {
        RetryConnection,
        OpenDatabaseConfiguration,
        Quit
    }
    
}
