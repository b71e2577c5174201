/*
 * Hosts a hidden WPF window that drives a LogikalServer bound to its native handle and a
 * LogikalListener started on load. The buttons call Connect, Login, Logout and Disconnect, and
 * when the response has the expected type they enable the controls for the next step. Closing only
 * hides the window unless the exit command has set bClosing first. Log appends text through the
 * dispatcher, so any thread can call it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ObmeLor.Integration.Logikal;

namespace PRSLogikal;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    private LogikalServer? _server;
    private LogikalListener? _listener;

    /// <summary>
    /// Set only by the exit command. It decides whether a close request hides the window or really
    /// closes it and tears down the listener and server.
    /// </summary>
    private bool bClosing = false;

    /// <summary>
    /// BeginInvoke queues the append on the UI thread without waiting, so server or listener
    /// threads that log are not blocked.
    /// </summary>
    private void Log(String msg) => Dispatcher.BeginInvoke(() => _Log.Text += msg + "\n");

    public MainWindow()
    {
        InitializeComponent();
    }

    private void MainWindow_OnClosed(object? sender, EventArgs e)
    {
        // Cleanup runs only on a real exit, and the listener is stopped before the server
        // disconnects.
        if (bClosing)
        {
            _listener!.Stop();
            _server!.Disconnect();
        }
    }

    private void _connect_OnClick(object sender, RoutedEventArgs e)
    {
        // _server is assigned in Window_Loaded, so these handlers assume the window has already
        // loaded.
        var server = _server!;
        
        var request = new LogikalConnectRequest(_path.Text);
        var response = server.Connect(request);
        Log($"Connect(): {response}");
        // A response of any other type leaves the controls unchanged, though the log line still
        // shows it.
        if (response is LogikalConnectResponse)
        {
            _connect.IsEnabled = false;
            _path.IsEnabled = false;
            _disconnect.IsEnabled = true;
            _login.IsEnabled = true;
            _userid.IsEnabled = true;
            _password.IsEnabled = true;
            _logout.IsEnabled = false;
            _projects.IsEnabled = false;
        }
    }

    private void _login_OnClick(object sender, RoutedEventArgs e)
    {
        var server = _server!;

        var request = new LogikalLoginRequest();
        var response = server.Login(request);
        Log($"Login(): {response}");
        if (response is LogikalLoginResponse)
        {
            _disconnect.IsEnabled = false;
            _login.IsEnabled = false;
            _userid.IsEnabled = false;
            _password.IsEnabled = false;
            _logout.IsEnabled = true;
            _projects.IsEnabled = true;
        }
    }

    private void _logout_OnClick(object sender, RoutedEventArgs e)
    {
        var server = _server!;

        var response = server.Logout();
        Log($"Logout(): {response}");
        if (response is LogikalLoginResponse)
        {
            _disconnect.IsEnabled = true;
            _login.IsEnabled = true;
            _userid.IsEnabled = true;
            _password.IsEnabled = true;
            _logout.IsEnabled = false;
            _projects.IsEnabled = false;
        }
    }

    private void _disconnect_OnClick(object sender, RoutedEventArgs e)
    {
        var server = _server!;
        var response = server.Disconnect();
        Log($"Disconnect(): {response}");
        if (response is LogikalDisconnectResponse)
        {
            _connect.IsEnabled = true;
            _path.IsEnabled = true;
            _disconnect.IsEnabled = false;
            _login.IsEnabled = false;
            _userid.IsEnabled = false;
            _password.IsEnabled = false;
            _projects.IsEnabled = false;
        }
    }
    
    private void _projects_OnClick(object sender, RoutedEventArgs e)
    {
        
    }

    private void Window_Loaded(object sender, RoutedEventArgs args)
    {
        // The server needs the native handle, which the loaded window has, so it is built here
        // rather than in the constructor.
        var handle = new WindowInteropHelper(this).Handle;
        _server = new LogikalServer(handle);
        _server.Log += (o, e) => Log(e.Message);
        
        _listener = new LogikalListener{ Server = _server };
        // Listener events may arrive on another thread, so Close is marshalled onto the UI thread.
        _listener.Disconnecting += (o, e) => Dispatcher.Invoke(() => Close());
        _listener.Log += (o, e) => Log(e.Message);
        
        _listener.Start();

        // The window starts hidden, and ShowInterfaceClick brings it back.
        Hide();
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (!bClosing)
        {
            Hide();
            // Cancelling keeps the window alive so it can be shown again later.
            e.Cancel = true;
        }
    }

    private void ShowInterfaceClick(object sender, RoutedEventArgs e)
    {
        Show();
    }

    private void DoExitClick(object sender, RoutedEventArgs e)
    {
        // This must be set before Close, so that Window_Closing lets the close proceed and
        // MainWindow_OnClosed performs cleanup.
        bClosing = true;
        Close();
    }
}
