/*
 * Lets the user edit and send one mail message in a modal window. The constructor copies the
 * message's recipients, subject, body and attachments into the controls, and SendClick writes them
 * back onto the same message object and closes with a true dialog result. Attachments are edited
 * in a private list of file name and byte array pairs, which reaches the message only on Send.
 * When a data model is passed, templates stored for that model can replace the body. A 100 ms
 * timer keeps Send enabled only while To, Subject and Body all hold text.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

using PropertyChanged;
using ObmeLor.Wpf;
using PRS.Shared;
using ObmeLor.Mail;

namespace PrivaTor
{
    public partial class EmailForm : ThemableWindow
    {
        private readonly ICoreMailMessage _message;
        /// <summary>
        /// Optional; when null the Apply Template button is collapsed, so ApplyTemplate_Click,
        /// which reads _model.Name, cannot be clicked from this form.
        /// </summary>
        private readonly DataModel _model;

        public EmailForm(ICoreMailMessage message, DataModel model = null)
        {
            _message = message;
            _model = model;

            InitializeComponent();

            EmailImage.Source = PRS.Shared.Lucide.mail_open;

            Subject.Text = _message.Subject;
            Body.Text = _message.Body;

	        // Recipients are joined with "; ", the same separator SendClick splits on, so two
	        // addresses shown here come back as two entries.
	        To.Text = _message.To != null ? string.Join("; ", message.To ?? []) : "";

	        Body.SetColor(System.Windows.Media.Colors.LightYellow);

            if (_message.Attachments != null)
            {
                attachments.AddRange(_message.Attachments);
            }
	        Attachments.ItemsSource = attachments;

	        ApplyTemplate.Visibility = model != null ? Visibility.Visible : Visibility.Collapsed;
            var timer = new System.Windows.Threading.DispatcherTimer()
            {
				Interval = TimeSpan.FromMilliseconds(100.0)
            };
            timer.Tick += (o, e) =>
            {
                bool isValid = !string.IsNullOrWhiteSpace(this.To.Text) && !string.IsNullOrWhiteSpace(this.Subject.Text) && !string.IsNullOrWhiteSpace(this.Body.Text);
                if (isValid != this.Send.IsEnabled) this.Send.IsEnabled = isValid;
            };
            timer.IsEnabled = true;
		}

        /// <summary>
        /// Each entry pairs the file name shown in the list with the whole file content read into
        /// memory.
        /// </summary>
        private readonly List<Tuple<string, byte[]>> attachments = new List<Tuple<string, byte[]>>();

        public double Zoom
        {
            get
            {
                return Body.ZoomFactor;
            }
            set
            {
	            Body.ZoomFactor = value;
            }
        }
        private void SendClick(object sender, RoutedEventArgs e)
        {
            _message.To = To.Text.Split(["; "], StringSplitOptions.RemoveEmptyEntries);
            _message.Subject = Subject.Text;
            _message.Body = Body.Text;
            _message.Attachments = attachments.ToArray();

            // The ShowDialog caller sees true only through this path; closing the window any other
            // way leaves the message as it was passed in.
            this.DialogResult = true;
            this.Close();
        }

        private void AddAttachment_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Attachment",
                Filter = "All Files (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true)
                attachments.Add(new Tuple<string, byte[]>(System.IO.Path.GetFileName(dialog.FileName), File.ReadAllBytes(dialog.FileName)));

            // The list raises no change notifications, so the source is cleared and reassigned to
            // make the control show its new contents; this also runs when the dialog is cancelled.
            Attachments.ItemsSource = null;
            Attachments.ItemsSource = attachments;
        }

        private void DeleteAttachment_Click(object sender, RoutedEventArgs e)
        {
            if (Attachments.SelectedItem is Tuple<string, byte[]> attachment)
            {
                attachments.Remove(attachment);
                Attachments.ItemsSource = null;
                Attachments.ItemsSource = attachments;
            }
        }

        /// <summary>
        /// Looks up templates whose Model matches the data model's name; if any exist, a menu opens
        /// under the button with one item per template plus Manage Templates, and if none exist the
        /// template manager opens directly.
        /// </summary>
        private void ApplyTemplate_Click(object sender, RoutedEventArgs e)
        {
            var templates = new Client<DataModelTemplate>().Query(
                Filter<DataModelTemplate>.Where(x => x.Model).IsEqualTo(_model.Name)
            );
            if (templates.Rows.Any())
            {
                var menu = new ContextMenu();
                foreach(var template in templates.Rows)
                {
                    MenuItem item;
                    menu.Items.Add(item = new MenuItem() { Header = template.Get<DataModelTemplate, string>(x => x.Name), Tag = template });
                    item.Click += (o, args) => {
                        var row = (o as MenuItem).Tag as CoreRow;
                        string html = row.Get<DataModelTemplate, string>(x => x.Template);
                        try
                        {
                            // The body is replaced only when parsing succeeds; a parse error is
                            // shown and the body keeps its text.
                            this.Body.Text = DataModelUtils.ParseTemplate(_model, html);
                        }
                        catch(Exception ex)
                        {
                            MessageBox.Show($"Unable to Parse Template!\n\n{ex.Message}");
                        }
                    };
                }
                menu.Items.Add(new Separator());
                MenuItem manager;
                menu.Items.Add(manager = new MenuItem() { Header = "Manage Templates", Tag = null});
                manager.Click += (o, args) => {
                    var form = new DataModelTemplateForm(_model);
                    form.ShowDialog();
                };
                menu.PlacementTarget = ApplyTemplate;
                menu.IsOpen = true;
            }
	        else
	        {
				var form = new DataModelTemplateForm(_model);
				form.ShowDialog();
			}
        }
    }
}
