/*
 * Defines a notification-change callback that carries only the sender.
 */
using System.Windows;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.Wpf;
using Microsoft.Extensions.Logging;

namespace PrivaTor
{
    public delegate void NotificationsChangedEvent(object sender);

    
}
