/*
 * Window that reports on configured domains and servers. At construction each domain is resolved
 * by DNS into ServiceStatusEntry rows for StatusGrid, which gets one vertical column per server.
 * An RPC pipe is then created for each server. When a pipe opens, a background task asks for port
 * status and pings every domain on database ports, posting results to the Messages list through
 * the Dispatcher. Closing the window disposes every pipe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Rpc;
using PRSServices;

namespace PRSServer
{
    /// <summary>
    /// Each setter returns early when the value is unchanged, otherwise stores it and raises
    /// OnPropertyChanged with the old and new values.
    /// </summary>
    public class ServiceStatusEntry : BaseObject
    {
        private string _domain;
        [TextBoxEditor(Visible = Visible.Default)]
        [EditorSequence(1)]
        public string Domain
        {
            get => _domain;
            set
            {
                // The static string.Equals compares null safely, so setting null over null raises
                // nothing.
                if (string.Equals(_domain, value)) return;
                var old = Domain;
                _domain = value;
                OnPropertyChanged(nameof(Domain), old, Domain);
            }
        }
        
        private string _ipAddress;
        [TextBoxEditor(Visible = Visible.Default)]
        [EditorSequence(2)]
        public string IPAddress
        {
            get => _ipAddress;
            set
            {
                if (string.Equals(_ipAddress, value)) return;
                var old = IPAddress;
                _ipAddress = value;
                OnPropertyChanged(nameof(IPAddress), old, IPAddress);
            }
        }

        private string _port;

        [NullEditor]

        public string Port
        {
            get => _port;
            set
            {
                if (string.Equals(_port, value)) return;
                var old = Port;
                _port = value;
                OnPropertyChanged(nameof(Port), old, Port);
            }
        }
        
        private PortType _type;
        [EnumLookupEditor(typeof(PortType))]
        public PortType Type
        {
            get => _type;
            set
            {
                if (_type == value) return;
                var old = Type;
                _type = value;
                OnPropertyChanged(nameof(Type), old, Type);
            }
        }

        private PortState _state;
        [EnumLookupEditor(typeof(PortState))]
        public PortState State
        {
            get => _state;
            set
            {
                if (_state == value) return;
                var old = State;
                _state = value;
                OnPropertyChanged(nameof(State), old, State);
            }
        }
        
    }

    public class StatusGrid : DynamicItemsListGrid<ServiceStatusEntry>
    {
        public IEnumerable<Server> Servers {get;set;}
        
        public StatusGrid()
        {
            // The tall header leaves room for the server names that LoadColumns draws vertically.
            HeaderHeight = 125;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            options.Clear();
        }

        protected override DynamicGridColumns LoadColumns()
        {
            // Clearing first stops a column reload from duplicating server columns; Servers must
            // be set before this runs, or the foreach throws on null.
            ActionColumns.Clear();
            foreach (var server in Servers)
            {
                ActionColumns.Add(new DynamicTextColumn(ServerStatus)
                {
                    HeaderText = $"{server.Name} ({server.Type})",
                    VerticalHeader = true,
                    Width = 40
                });
            }
            return base.LoadColumns();
        }

        private string ServerStatus(CoreRow arg)
        {
            return "???";
        }
    }
    
    /// <summary>
    /// Interaction logic for ServiceStatus.xaml
    /// </summary>
    public partial class ServiceStatus
    {
        private string[] _domains;
        private List<RpcClientPipeTransport> _pipes = new();
        private List<ServiceStatusEntry> _statuses = new();
        private Server[] _servers;

        public ServiceStatus(IEnumerable<string> domains, IEnumerable<Server> servers)
        {
            // Copying both sequences into arrays fixes the domain and server lists for the
            // window's lifetime.
            _domains = domains.ToArray();
            _servers = servers.ToArray();
            InitializeComponent();
            // Servers is assigned before Refresh because LoadColumns iterates it, and CheckDomains
            // fills _statuses before the list becomes the grid's Items.
            StatusGrid.Servers = _servers;
            // Runs synchronously, so every DNS lookup finishes before the window's constructor
            // returns.
            CheckDomains();
            StatusGrid.Items = _statuses;
            StatusGrid.Refresh(true, true);
            GetPorts(servers);
        }

        private void CheckDomains()
        {
            foreach (var domain in _domains)
            {
                try
                {
                    Messages.Items.Add($"Resolving {domain}!");
                    // Only IPv4 addresses are requested; a domain resolving to two addresses
                    // produces two rows.
                    var addresses = Dns.GetHostAddresses(domain, AddressFamily.InterNetwork);
                    if (addresses.Length > 0)
                    {
                        foreach (var address in addresses)
                        {
                            _statuses.Add(new ServiceStatusEntry()
                            {
                                Domain = domain,
                                IPAddress = address.ToString()
                            });
                        }
                        Messages.Items.Add($"{domain} resolves to {string.Join(", ", addresses.Select(x => x.ToString()))}");
                    }
                    else
                    {
                        // An empty result still adds a placeholder row, as the catch below does,
                        // so every domain appears at least once in the grid.
                        _statuses.Add(new ServiceStatusEntry()
                        {
                            Domain = domain,
                            IPAddress = "No Address Found"
                        });
                        Messages.Items.Add($"{domain} canot be resolved!");
                    }
                }
                catch (Exception e)
                {
                    _statuses.Add(new ServiceStatusEntry()
                    {
                        Domain = domain,
                        IPAddress = "DNS Resolution Failure"
                    });
                    Messages.Items.Add($"Exception while resolving {domain} -> {e.Message}");
                }
            }
        }

        private bool CheckDatabase(string domain, int port)
        {
            // The client address is domain and port joined by a colon, such as "host:8000", and
            // Ping's bool is what the message shows.
            return new RestClient<User>($"{domain}:{port}").Ping();
        }
        
        private void GetPorts(IEnumerable<Server> servers)
        {
            foreach (var server in servers)
            {
                // The pipe name is the server's Key with "M" appended.
                var pipe = new RpcClientPipeTransport(server.Key + "M");
                pipe.OnOpen += (o, e) =>
                {
                    // Task.Run keeps the Send and the pings off the thread raising OnOpen; each UI
                    // update goes through Dispatcher.Invoke because Messages belongs to the
                    // window's thread.
                    Task.Run(() =>
                    {
                        Dispatcher.Invoke(() => Messages.Items.Add("Connected to Server"));
                        // Any exception from the send or a ping ends the work for that server and
                        // only its message is shown.
                        try
                        {
                            var ports = pipe.Send<PortStatusCommand, PortStatusParameters, PortStatusResult>(new PortStatusParameters()).Ports;
                            foreach (var port in ports)
                            {
                                Dispatcher.Invoke(() => Messages.Items.Add($"{server.Key}: {port.Type}({port.Port}) -> {port.State}"));
                                // For each database port, every configured domain is pinged on
                                // that port. The ping runs on this worker thread and only the
                                // result is added to the list through Dispatcher.Invoke.
                                foreach (var domain in _domains)
                                {
                                    if (port.Type == PortType.Database)
                                    {
                                        var reachable = CheckDatabase(domain, port.Port);
                                        Dispatcher.Invoke(() => Messages.Items.Add($"Database {domain}:{port.Port} -> {reachable}"));
                                    }
                                }
                            }
                        }
                        catch (Exception err)
                        {
                            Dispatcher.Invoke(() => Messages.Items.Add(err.Message));
                        }
                    });
                };
                // Pipes are kept so the closing handler can dispose them.
                _pipes.Add(pipe);
            }
        }

        private void ServiceStatus_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Disposes and removes from the front until the list is empty.
            while (_pipes.Count > 0)
            {
                _pipes[0].Dispose();
                _pipes.RemoveAt(0);
            }
        }
    }
}
