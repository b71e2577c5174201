/*
 * Wraps a TransportLayer and tracks connection state through Disconnected, Connected and
 * Logged_In, raising an event at each change. Connect runs under a 10-second token that it keeps
 * in a field, so CancelConnect can abort it. A disconnect arms a one-shot 10-second timer. When it
 * fires, the timer either reconnects or re-validates with the stored credentials, and it re-arms
 * itself until the status reaches Logged_In. The constructor also starts the digital form document
 * factory, whose handler reports background update activity through this object.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Threading;
using System.Timers;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Integration;
using ObmeLor.Logging;
using Microsoft.Maui.Devices.Sensors;

namespace PRS.Avalonia;


public class ValidatedEventArgs
{
    
}

/// <summary>
/// Client for connecting to the PRS App Server
/// </summary>
public class DataAccessLayer : ObservableObject, IModelHost
{
    private readonly TransportLayer _transport;
    private ConnectionStatus _status;
    /// <summary>
    /// Non-null only while a Connect call is running; IsConnecting reads it.
    /// </summary>
    private CancellationTokenSource? _Connectcts;
    /// <summary>
    /// At most one retry timer exists at a time; null means no retry is pending.
    /// </summary>
    private System.Timers.Timer? _reconnectTimer;

    public bool IsConnecting => _Connectcts != null;
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    
    public DataAccessLayer()
    {
        _transport = new TransportLayer();
        _transport.Connected += (sender, args) => DoConnected();
        _transport.Disconnected += (sender, args) => DoDisconnected();
        
        // The handler's callback passes a flag that is stored and then announced through
        // BackgroundUpdateStatusChanged.
        DigitalFormDocumentFactory.Init<MobileDigitalFormDocumentHandler>(new MobileDigitalFormDocumentHandler((m) =>
        {
            IsBackgroundUpdateStatusActive = m;
            BackgroundUpdateStatusChanged?.Invoke(this, EventArgs.Empty);
        }));
        DigitalFormDocumentFactory.Run();
    }

    #region Properties
    
    public ConnectionStatus Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    #endregion
    
    public bool IsBackgroundUpdateStatusActive { get; private set; }
    public event BackgroundUpdateStatusEvent? BackgroundUpdateStatusChanged;


    public void AddUpdateQueue<TEntity>(QueueUpdater<TEntity> queueUpdater) where TEntity : Entity, IPersistent, IRemotable, new()
    {

    }
    
    public void RemoveUpdateQueue<TEntity>(QueueUpdater<TEntity> queueUpdater) where TEntity : Entity, IPersistent, IRemotable, new()
    {
    }
    
    #region Connection
    
    public event ConnectedEventHandler? Connected;

    private void DoConnected()
    {
        Status = ConnectionStatus.Connected;
        Connected?.Invoke(_transport, new ConnectedEventArgs());
    }

    public event ValidatedEventHandler? Validated;

    private void DoValidated()
    {
        Status = ConnectionStatus.Logged_In;
        Validated?.Invoke(this, new ValidatedEventArgs());
    }

    public event DisconnectedEventHandler? Disconnected;

    private void DoDisconnected()
    {
        Status = ConnectionStatus.Disconnected;
        Disconnected?.Invoke(_transport, new DisconnectedEventArgs());
        // Every disconnect schedules a retry. If a timer is already pending, TryReconnect leaves
        // it alone.
        TryReconnect();
    }

    private void TryReconnect()
    {
        if (_reconnectTimer == null)
        {
            // With AutoReset off the timer fires only once; each later retry is armed again
            // explicitly.
            _reconnectTimer = new System.Timers.Timer(10000);
            _reconnectTimer.Elapsed += _reconnectTimer_Elapsed;
            _reconnectTimer.AutoReset = false;
            _reconnectTimer.Start();
        }
    }

    private void StopReconnectTimer()
    {
        // The field is cleared before disposal so that a new timer can be armed at once. The
        // handler is unhooked first so the disposed timer cannot call back.
        var timer = _reconnectTimer;
        _reconnectTimer = null;
        if (timer == null) return;
        
        timer.Elapsed -= _reconnectTimer_Elapsed;
        timer.Stop();
        timer.Dispose();
    }

    private void _reconnectTimer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        try
        {
            // Clearing the timer here lets the finally block arm a new one. If Reconnect already
            // armed one, the TryReconnect in finally sees it and does nothing.
            StopReconnectTimer();

            // Disconnected needs a full reconnect, Connected only needs the stored credentials
            // re-validated, and Logged_In needs nothing.
            if (Status == ConnectionStatus.Disconnected)
                Reconnect();
            else if (Status == ConnectionStatus.Connected)
                DoValidate();
        }
        catch (Exception ex)
        {
            PlatformTools.Logger.LogExceptionMessage(ex, "DataAccessLayer reconnect");
        }
        finally
        {
            // Keeps retrying every 10 seconds until logged in, even when the attempt threw.
            if(Status != ConnectionStatus.Logged_In)
                TryReconnect();
        }
    }

    public TransportStatus Connect(string[] urls)
    {
        // An explicit connect replaces any pending automatic retry.
        StopReconnectTimer();
        var cts = new CancellationTokenSource(ConnectTimeout);
        // Publishes the new token and cancels any Connect that is still in flight.
        Interlocked.Exchange(ref _Connectcts, cts)?.Cancel();
        try
        {
            return _transport.Connect(urls, cts.Token);
        }
        finally
        {
            // Clears the field only if it still holds this call's token, so a newer Connect's
            // token is not wiped.
            Interlocked.CompareExchange(ref _Connectcts, null, cts); 
            cts.Dispose();
        }
    }
    
    public void CancelConnect()
    {
        StopReconnectTimer();
        // Connect may dispose its token between the read and the Cancel, so that exception is
        // ignored.
        try { _Connectcts?.Cancel();  } catch (ObjectDisposedException) { }
    }
    
    public void Reconnect()
    {
        StopReconnectTimer();
        using (var cts = new CancellationTokenSource(ConnectTimeout))
        {
            _transport.Reconnect(cts.Token);
        }
        // After the transport reconnects, logs in again with the credentials saved by the last
        // Validate call.
        if (Status == ConnectionStatus.Connected)
            DoValidate();
        if(Status != ConnectionStatus.Logged_In)
            TryReconnect();
    }
    #endregion

    #region Validation

    private string _userId = string.Empty;
    private string _password = string.Empty;
    private string _pin = string.Empty;

    private ValidationStatus DoValidate()
    {
        // Stays Unknown_User when no credentials are stored.
        var result = ValidationStatus.Unknown_User;
        // A user ID and password pair takes precedence over a PIN.
        if (!string.IsNullOrWhiteSpace(_userId) && !string.IsNullOrWhiteSpace(_password))
            result = ObmeLor.Clients.ClientFactory.Validate(_userId, _password, new Guid());

        else if (!string.IsNullOrWhiteSpace(_pin))
            result = ObmeLor.Clients.ClientFactory.Validate(_pin, new Guid());

        if (result == ValidationStatus.Success)
            DoValidated();

        return result;
    }

    public ValidationStatus Validate(string userid, string password)
    {
        // Clearing the PIN makes this pair the one that is re-used on every automatic
        // re-validation.
        _userId = userid;
        _password = password;
        _pin = string.Empty;

        return DoValidate();
    }

    public ValidationStatus Validate(string pin)
    {
        // Clearing the user ID and password is needed because DoValidate would otherwise prefer
        // them over the PIN.
        _userId = string.Empty;
        _password = string.Empty;
        _pin = pin;

        return DoValidate();
    }
    
    #endregion
}
