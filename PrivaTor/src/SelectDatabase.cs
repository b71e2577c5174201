/*
 * Shows one clickable tile for each active database and returns the chosen database's key. The
 * constructor lays the tiles out in a roughly square grid. For each tile it starts a background
 * task that asks that database for its info once a second. The task stops when info arrives or
 * when the window's cancellation source is cancelled. UpdateInfo applies each answer to the tile
 * on the UI thread, and saves a changed colour or logo back into that database's local settings.
 * Clicking a tile cancels all pending polls, records its key in Database and closes the dialog
 * with a true result.
 */
using ObmeLor.Clients;
using ObmeLor.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using Selnoto.Classes;
using System.Windows.Media;
using System.Drawing;
using System.Threading.Tasks;
using System.Threading;
using ObmeLor.Core;
using ObmeLor.Configuration;
using ObmeLor.Database;

namespace PrivaTor;

public static class PrsUtils
{
    /// <summary>
    /// WindowInteropHelper.Handle is IntPtr.Zero until the window's native HWND has been created,
    /// so call this after the window has been shown or its source initialised.
    /// </summary>
    public static IntPtr GetWindowHandle(Window window)
    {
        var helper = new System.Windows.Interop.WindowInteropHelper(window);
        return helper.Handle;
    }
}

/// <summary>
/// Interaction logic for SelectDatabase.xaml
/// </summary>
public partial class SelectDatabase : ThemableWindow
{

    /// <summary>
    /// Holds the dictionary key of the clicked tile. It is set only by Button_Click, just before
    /// DialogResult becomes true.
    /// </summary>
    public String Database { get; private set; }

    public SelectDatabase(Dictionary<string, DatabaseSettings> databases)
    {
        InitializeComponent();

        // Only active entries get tiles, so the grid is sized from their count. Example: 5 active
        // databases give columns = ceil(sqrt 5) = 3.
        var count = databases.Where(x => x.Value.IsActive).ToArray().Length;
        var columns = (int)Math.Ceiling(Math.Sqrt(count));

        for(var col=0; col < columns; col++)
        {
            Grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
        }

        var rows = (int)Math.Ceiling(count/(double)columns);
        for (var row = 0; row < columns; row++)
        {
            Grid.RowDefinitions.Add(
                new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) }
            );
        }

        var i = 0;
        // The counter i advances only for active entries, so skipped databases leave no gaps. With
        // 3 columns, the fifth tile (i = 4) goes to column 1, row 1.
        foreach (var key in databases.Keys)
        {
            if (!databases[key].IsActive)
                continue;
            var db = databases[key];

            var button = new Button();
            button.Background = new SolidColorBrush(Colors.Transparent);
            button.BorderThickness = new Thickness(0);
            button.Padding = new Thickness(0);

            // Tiles start with a red border and no logo, which is the same look UpdateInfo
            // restores when a poll returns no info.
            var buildBorder = Colors.Red;
            var border = new Border
            {
                CornerRadius = new CornerRadius(5),
                BorderBrush = new SolidColorBrush(buildBorder),
                BorderThickness = new Thickness(0.75),
                Background = db.DatabaseType == DatabaseType.Legacy ? new SolidColorBrush(Colors.WhiteSmoke) : new SolidColorBrush(Colors.White),
                Width = 200,
                Height = 200
            };
            var panel = new DockPanel();
            panel.VerticalAlignment = VerticalAlignment.Stretch;
            border.Child = panel;


            var dbinfo = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            dbinfo.SetValue(DockPanel.DockProperty, Dock.Top);

            var dbtype = new Label { Content = db.DatabaseType.ToString(), Margin = new Thickness(5, 2, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Left, FontSize = 8, Foreground = new SolidColorBrush(Colors.DimGray) };
            dbinfo.Children.Add(dbtype);

            // The version label starts empty and is filled by UpdateInfo once the database reports
            // its version.
            var dbver = new Label { Margin = new Thickness(0, 2, 5, 0), HorizontalContentAlignment = HorizontalAlignment.Right, FontSize = 8, Foreground = new SolidColorBrush(Colors.DimGray) };
            dbinfo.Children.Add(dbver);

            panel.Children.Add(dbinfo);

            var text = new Label() { Content = key, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Width = 150, Height = 35 };
            text.SetValue(DockPanel.DockProperty, Dock.Bottom);
            panel.Children.Add(text);


            var image = new System.Windows.Controls.Image { Height = 150, Width = 150 };
            image.SetValue(DockPanel.DockProperty, Dock.Top);
            panel.Children.Add(image);

            button.Content = border;

            button.Margin = new Thickness(5, 5, 0, 0);
            button.Click += Button_Click;
            button.Height = 200;
            button.Width = 200;
            // Tag carries the dictionary key so Button_Click can tell which tile was pressed.
            button.Tag = key;

            var column = i % columns;
            var row = i / columns;

            button.SetValue(Grid.ColumnProperty, column);
            button.SetValue(Grid.RowProperty, row);

            Grid.Children.Add(button);

            Task.Run(() =>
            {
                // Each tile polls on its own thread-pool task; db, key and the tile's controls are
                // captured per iteration, so tasks don't share tile state.
                while (!cancel.IsCancellationRequested)
                {
                    DatabaseInfo? info = null;
                    // Legacy databases need no round trip: their info is built from the stored
                    // colour and logo plus the in-process version and ports, so the loop ends
                    // after the first pass.
                    if (db.DatabaseType == DatabaseType.Legacy)
                    {
                        info = new DatabaseInfo(db.ColorScheme, db.Logo, CoreUtils.GetVersion(), true, DbFactory.RestPort, DbFactory.RPCPort, DbFactory.ID);
                    }

                    if (db.DatabaseType == DatabaseType.Local)
                    {
                        // Local databases are queried over a named pipe derived from the
                        // configured local server name.
                        info = new ObmeLor.IPC.IPCClient<User>(PRSServer.DatabaseServerProperties.GetPipeName(db.LocalServerName, false)).Info();
                    }
                    else if (db.DatabaseType == DatabaseType.Remote)
                    {
                        if (db.Protocol == SerializerProtocol.WebSocket)
                        {
                            info = new ObmeLor.Rpc.RpcClientWebSocketTransport(db.URLs).Info();
                        }
                        else
                        {
                            DatabaseInfo restInfo;
                            // The REST ping fills restInfo through its out parameter. Any value it
                            // leaves there is treated like the other transports' results.
                            RestClient<User>.Ping(db.URLs, out restInfo);
                            info = restInfo;
                        }
                    }

                    UpdateInfo(key, db, info, border, image, dbver);

                    // A null result means the database didn't answer. The tile has already been
                    // reset to red, and the loop waits a second before retrying until cancelled.
                    if (info != null)
                        break;
                    Task.Delay(1000).Wait();
                }
            }, cancel.Token);

            i += 1;
        }

    }

    /// <summary>
    /// Two missing logos count as equal, and one missing logo counts as different. Otherwise the
    /// bytes are compared in order.
    /// </summary>
    private bool LogoEqual(byte[]? first, byte[]? second)
    {
        if (first == null && second == null) return true;
        if (first == null || second == null) return false;
        return first.SequenceEqual<byte>(second);
    }

    private void UpdateInfo(string key, DatabaseSettings db, DatabaseInfo? info, Border border, System.Windows.Controls.Image image, Label version)
    {
        // Dispatcher.Invoke runs the update synchronously on the UI thread, so the polling task
        // blocks until the tile has been redrawn.
        Dispatcher.Invoke(() =>
        {
            if (info == null)
            {
                border.BorderBrush = new SolidColorBrush(Colors.Red);
                border.Background = db.DatabaseType == DatabaseType.Legacy ? new SolidColorBrush(Colors.WhiteSmoke) : new SolidColorBrush(Colors.White);
                image.Source = null;
                version.Content = "";
                return;
            }
            else
            {
                if (info?.ColorScheme != null)
                {
                    try
                    {
                        // ColorConverter throws on a string it can't parse. The empty catch then
                        // keeps whatever border and background the tile already had.
                        var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(info.ColorScheme);
                        border.BorderBrush = new SolidColorBrush(color);
                        // The background is a lightened copy of the scheme colour, made with a
                        // lightness argument of 90.
                        border.Background = new SolidColorBrush(ObmeLor.WPF.ImageUtils.AdjustLightness(color, 90));
                    }
                    catch { }
                }
                Bitmap? source = null;
                try
                {
                    // A logo that is empty or can't be decoded as an image leaves source null, and
                    // the image keeps its previous content.
                    if (info?.Logo != null && info.Logo.Any())
                    {
                        using (var stream = new MemoryStream(info.Logo))
                        {
                            source = new Bitmap(stream);
                        }
                    }
                }
                catch { }

                if (source != null)
                {
                    // The logo is scaled to fit within the 150 by 150 image area.
                    var size = ObmeLor.WPF.ImageUtils.Adjust(new System.Drawing.Size(source.Width, source.Height), 150, 150, false);
                    image.Source = ObmeLor.WPF.ImageUtils.AsBitmapImage(source, size.Height, size.Width, true);
                }
                try
                {
                    // A reported version of "???" is shown as a blank label.
                    version.Content = string.Equals(info?.Version, "???") ? "" : info?.Version;
                }
                catch
                {
                }
                // Settings are saved only when the reported colour or logo differs from the stored
                // one. For Legacy databases both come from the stored settings, so the comparison
                // matches unless the logo bytes differ.
                if (!string.Equals(db.ColorScheme, info?.ColorScheme) || !LogoEqual(db.Logo, info?.Logo))
                {
                    // A database that reports no colour scheme is stored with this fixed default
                    // colour string instead of null.
                    db.ColorScheme = info?.ColorScheme ?? "#FF6495ED";
                    db.Logo = info?.Logo;
                    new LocalConfiguration<DatabaseSettings>(key).Save(db);
                }
            }
        });
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling first stops the remaining poll loops before the dialog closes.
        cancel.Cancel();

        Database = ((sender as Button).Tag as string);
        DialogResult = true;
    }

    /// <summary>
    /// Field initialisers run before the constructor body, so this source exists before any polling
    /// task is created with its token.
    /// </summary>
    private CancellationTokenSource cancel = new CancellationTokenSource();
}
