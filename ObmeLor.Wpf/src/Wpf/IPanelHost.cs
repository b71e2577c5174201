/*
 * Registers setup actions on a panel host and tracks sub-panels. The action helpers wrap a
 * caption, an image, a callback and an optional menu in a PanelAction and hand it to the host.
 * Some variants skip registration when a permission check fails. Sub-panels join a host's list
 * through AddSubPanel and leave it when they raise SubPanelClosed. ShutdownSubPanels shuts them
 * down together, and the list object itself serves as the lock.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;

namespace ObmeLor.Wpf;

public static class IPanelHostExtensions
{
    public static void CreateSetupAction(this IPanelHost host, string caption, Bitmap? image, Action<PanelAction> onExecute, ContextMenu? menu = null)
    {
        host.CreateSetupAction(new PanelAction(caption, image, onExecute) {Menu = menu});
    }

    /// <summary>
    /// Nothing is registered when canView is false. The generic overloads below compute this flag
    /// with Security.IsAllowed or Security.CanView.
    /// </summary>
    public static void CreateSetupActionIf(this IPanelHost host, string caption, Bitmap? image, Action<PanelAction> onExecute, bool canView, ContextMenu? menu = null)
    {
        if (canView) host.CreateSetupAction(new PanelAction(caption, image, onExecute) {Menu = menu});
    }

    public static void CreateSetupActionIf<TSecurity>(this IPanelHost host, string caption, Bitmap? image, Action<PanelAction> onExecute, ContextMenu? menu = null) where TSecurity : ISecurityDescriptor, new()
    {
        CreateSetupActionIf(host, caption, image, onExecute, Security.IsAllowed<TSecurity>(), menu);
    }

    public static void CreateSetupActionIfCanView<T>(this IPanelHost host, string caption, Bitmap? image, Action<PanelAction> onExecute, ContextMenu? menu = null) where T : Entity, new()
    {
        CreateSetupActionIf(host, caption, image, onExecute, Security.CanView<T>(), menu);
    }
    
    
    /// <summary>
    /// These mirror the Bitmap overloads above for WPF ImageSource images.
    /// </summary>
    public static void CreateSetupAction(this IPanelHost host, string caption, ImageSource? image, Action<PanelAction> onExecute, ContextMenu? menu = null)
    {
        host.CreateSetupAction(new PanelAction(caption, image, onExecute) {Menu = menu});
    }

    public static void CreateSetupActionIf(this IPanelHost host, string caption, ImageSource? image, Action<PanelAction> onExecute, bool canView, ContextMenu? menu = null)
    {
        if (canView) host.CreateSetupAction(new PanelAction(caption, image, onExecute) {Menu = menu});
    }

    public static void CreateSetupActionIf<TSecurity>(this IPanelHost host, string caption, ImageSource? image, Action<PanelAction> onExecute, ContextMenu? menu = null) where TSecurity : ISecurityDescriptor, new()
    {
        CreateSetupActionIf(host, caption, image, onExecute, Security.IsAllowed<TSecurity>(), menu);
    }

    public static void CreateSetupActionIfCanView<T>(this IPanelHost host, string caption, ImageSource? image, Action<PanelAction> onExecute, ContextMenu? menu = null) where T : Entity, new()
    {
        CreateSetupActionIf(host, caption, image, onExecute, Security.CanView<T>(), menu);
    }
}

public interface ISubPanelHost
{
    /// <summary>
    /// A shared default host backed by the private class below, so every user of Global works on
    /// the same list.
    /// </summary>
    public static ISubPanelHost Global = new GlobalSubPanelHost();
    
    List<ISubPanel> SubPanels { get; }

    private class GlobalSubPanelHost: ISubPanelHost
    {
        public List<ISubPanel> SubPanels { get; set; } = [];
    }
}

public static class ISubPanelHostExtensions
{
    public static void ShutdownSubPanels(this ISubPanelHost host, CancelEventArgs cancel)
    {
        // The list is snapshotted and cleared first, so a SubPanelClosed raised on the same thread
        // during Shutdown re-enters the lock and finds nothing to remove. Once a panel sets
        // Cancel, that panel and every later one are put back in order: with A, B, C where B
        // cancels, the list ends as B, C. A null cancel never cancels, so every panel shuts down
        // and the list ends empty.
        lock (host.SubPanels)
        {
            var panelCopy = host.SubPanels.ToArray();
            host.SubPanels.Clear();
            bool cancelled = false;
            foreach (var subpanel in panelCopy)
            {
                if (cancelled)
                    host.SubPanels.Add(subpanel);
                else
                {
                    subpanel.Shutdown(cancel);
                    if (cancel?.Cancel == true)
                    {
                        cancelled = true;
                        host.SubPanels.Add(subpanel);
                    }
                }
            }
        }
    }

    public static void AddSubPanel(this ISubPanelHost host, ISubPanel panel)
    {
        host.SubPanels.Add(panel);
        // The handler removes the panel under the list lock whenever the panel reports closing,
        // and it is never unsubscribed.
        panel.SubPanelClosed += (p) =>
        {
            lock (host.SubPanels)
            {
                host.SubPanels.Remove(p);
            }
        };
    }
}
