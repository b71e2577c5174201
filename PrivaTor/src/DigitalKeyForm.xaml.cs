/*
 * Pairs a DigitalKey record with a device on a serial port. The constructor loads the MAC
 * addresses of all other keys and lists the available ports. Choosing a port opens it and queries
 * the device for model, address, service and characteristic, one line each. If the address is
 * already in use, Connect is disabled. Otherwise Connect sends a freshly generated key, and on an
 * "OK" reply copies the device values into the DigitalKey and closes the dialog with a true
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO.Ports;


using System.Windows;
using System.Windows.Controls;

using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Selnoto.Classes;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for DigitalKeyForm.xaml
    /// </summary>
    public partial class DigitalKeyForm : ThemableWindow
    {
        private readonly DigitalKey _key;
        private string _macaddress = "";
        private string _service = "";
        private string _characteristic = "";
        /// <summary>
        /// MAC addresses of every other DigitalKey, used to flag a device that is already
        /// registered.
        /// </summary>
        private readonly string[] otherkeys = new string[] { };

        private SerialPort? port = null;

        public DigitalKeyForm(DigitalKey key)
        {
            _key = key;
            otherkeys = new Client<DigitalKey>().Query(
                Filter<DigitalKey>.Where(x => x.ID).IsNotEqualTo(_key.ID), 
                Columns.None<DigitalKey>().Add(x => x.MacAddress)
            ).Rows.Select(r => r.Get<DigitalKey, string>(c => c.MacAddress)).ToArray();
            InitializeComponent();

            // A blank first entry means the list never starts on a real port. When exactly one
            // port exists (Count 2), it is selected automatically.
            var ports = new List<string> { "" };
            ports.AddRange(SerialPort.GetPortNames());
            Ports.ItemsSource = ports;
            if (ports.Count == 2)
                Ports.SelectedIndex = 1;
        }

        private void DisposeSerialPort()
        {            
            if (port != null)
            {
                port.Close();
                port.Dispose();
                port = null;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            DisposeSerialPort();
            base.OnClosed(e);
        }

        private void CreateSerialPort(string name)
        {

            // A blank name returns before the current port is touched.
            if (string.IsNullOrWhiteSpace(name))
                return;

            DisposeSerialPort();

            port = new SerialPort();
            port.PortName = name;
            port.BaudRate = 9600;
            port.Parity = Parity.None;
            port.DataBits = 8;
            port.StopBits = StopBits.One;
            // Each ReadLine waits at most 1000 ms before throwing a TimeoutException.
            port.ReadTimeout = 1000;
            
            try
            {
                port.Open();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to Open {name}\n\n{ex.Message}");
                DisposeSerialPort();
            }
        }

        private void Ports_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CreateSerialPort(Ports.SelectedValue.ToString()!);
            if (port == null)
            {
                Duplicate.Visibility = Visibility.Collapsed;
                OK.Visibility = Visibility.Collapsed;
                Connect.Content = "Select a valid Serial Port!";
                return;
            }
            
            string _model = "Unknown";
            _macaddress = "Unknown";
            _service = "Unknown";
            _characteristic = "Unknown";

            Progress.ShowModal("Connecting to Device", progress =>
            {
                try
                {
                    // A blank line is sent first and its reply read and discarded, so the query
                    // answers that follow line up with their commands.
                    port.WriteLine("");
                    port.ReadLine();

                    port.WriteLine("MODEL");
                    _model = port.ReadLine().Replace("\r", "").Replace("\n", "");

                    port.WriteLine("ADDRESS");
                    _macaddress = port.ReadLine().Replace("\r", "").Replace("\n", "").ToUpper();
                    MacAddress.Text = _macaddress;

                    port.WriteLine("SERVICE");
                    _service = port.ReadLine().Replace("\r", "").Replace("\n", "").ToUpper();

                    port.WriteLine("CHARACTERISTIC");
                    _characteristic = port.ReadLine().Replace("\r", "").Replace("\n", "").ToUpper();
                }
                catch (Exception ex)
                {
                    // Any failure leaves the fields that were not yet read as "Unknown".
                    Console.WriteLine(ex);
                }
            });

            Model.Text = _model;
            // The device address is upper-cased before this exact-match check against the stored
            // addresses.
            Duplicate.Visibility = otherkeys.Contains(_macaddress) ? Visibility.Visible : Visibility.Collapsed;
            OK.Visibility = otherkeys.Contains(_macaddress) ? Visibility.Collapsed : Visibility.Visible;
            Connect.IsEnabled = !otherkeys.Contains(_macaddress);
            Connect.Content = otherkeys.Contains(_macaddress) ? "Key Already Exists!" : "Connect";
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            if (port == null)
                return;
            var key = Guid.NewGuid().ToString();
            // The device is sent a new GUID string as its key. Any reply other than "OK" leaves
            // the key unchanged and the dialog open.
            port.WriteLine($"PRIVATE {key}");
            string line;
            try
            {
                line = port.ReadLine().Replace("\r", "").Replace("\n", "");
            }
            catch (TimeoutException ex)
            {
                MessageBox.Show($"No response from device\n\n{ex.Message}");
                return;
            }
            if (string.Equals(line, "OK"))
            {
                _key.Model = Model.Text;
                _key.MacAddress = _macaddress;
                _key.Service = _service;
                _key.Characteristic = _characteristic;
                _key.Key = key;
                DisposeSerialPort();
                DialogResult = true;
            }
        }
    }
}
