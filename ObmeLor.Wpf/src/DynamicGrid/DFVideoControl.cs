/*
 * Embeds a video in a form field as a DFLayoutEmbeddedMediaValue, which holds the raw bytes, a
 * stored document ID, or both, plus a thumbnail. Playback goes through a temporary .mp4 file.
 * LoadVideo fetches the bytes by ID through DigitalFormDocumentFactory when only the ID is known,
 * writes them to that file, and the MediaElement plays from its path. GetSerializedValue works in
 * the other direction: it saves new bytes as a document to obtain an ID. Create must run before
 * any other member, because it allocates _value, the temp path and the player.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.WPF;

using Microsoft.Win32;

using Syncfusion.UI.Xaml.Spreadsheet.Helpers;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// A control for embedding a video file in a Digital Form.
    /// </summary>
    public class DFVideoControl : DynamicFormFieldControl<DFLayoutVideoField, DFLayoutVideoFieldProperties, byte[], DFLayoutEmbeddedMediaValue>
    {

        /// <summary>
        /// IsEmpty counts either a stored ID or a non-empty byte array as content.
        /// </summary>
        private DFLayoutEmbeddedMediaValue _value;

        private Button _playButton;
        private Button _pauseButton;
        private Button _downloadButton;
        private MediaElement _player;
        private Border _border;
        private Image _thumbnail;
        private Grid _contentGrid;
        private Grid _grid;

        /// <summary>
        /// Path of the .mp4 copy that the player reads. The file itself exists only once LoadVideo
        /// writes it.
        /// </summary>
        private string _tempfilename = null;

        protected override FrameworkElement Create()
        {
            // GetTempFileName creates an empty .tmp file. Changing the extension gives a different
            // path that does not exist yet, and LoadVideo checks for that path before writing.
            _tempfilename = Path.ChangeExtension(Path.GetTempFileName(), ".mp4");
            
            _value = new DFLayoutEmbeddedMediaValue();
            _grid = new Grid();
            // Rows 0, 1 and 3 hold the play, pause and download buttons in the auto column 1. The
            // star row 2 takes the spare height, which pushes download to the bottom.
            _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            
            _border = new Border()
            {
                BorderBrush = new SolidColorBrush(Colors.Gray),
                BorderThickness = new Thickness(0.75),
                Background = new SolidColorBrush(Colors.White),
                Padding = new Thickness(4),
                Margin = new Thickness(0),
            };
            
            // The border spans every row of column 0, so the video area sits beside the button
            // column.
            WPFUtils.SetGridPosition(_border, 0, 0, 5, 1);
            
            _grid.Children.Add(_border);
            
            _contentGrid = new Grid();
            _contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            
            _border.Child = _contentGrid;
            
            _thumbnail = new Image()
            {
                StretchDirection = StretchDirection.DownOnly,
                Source = EmbeddedImageUtilities.CreateEmptyImage(),
                Visibility = Visibility.Visible
            };
            // The thumbnail and the player share the single cell, and their visibility decides
            // which one shows.
            WPFUtils.SetGridPosition(_thumbnail, 0, 0, 4, 1);
            _contentGrid.Children.Add(_thumbnail);
            
            // Manual loaded behavior means media plays only when Play is called explicitly. The
            // source points at the temp path even though that file may not exist yet.
            _player = new MediaElement
            {
                Stretch = Stretch.Fill,
                Visibility = Visibility.Visible,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                LoadedBehavior = MediaState.Manual,
                Source = new Uri(_tempfilename, UriKind.Absolute)
            };
            
            // The player starts hidden, so the thumbnail shows until the media actually opens.
            _player.Visibility = Visibility.Collapsed;
            _player.MediaOpened += (sender, args) =>
            {
                _player.Visibility = Visibility.Visible;
                _thumbnail.Visibility = Visibility.Collapsed;

            };
            _player.MediaEnded += (sender, args) =>
            {
                _player.Visibility = Visibility.Collapsed;
                _thumbnail.Visibility = Visibility.Visible;
                // Closing after playback releases the media, so the next Play reopens the file and
                // MediaOpened swaps the player back in.
                _player.Close();
            };
            
            
            WPFUtils.SetGridPosition(_player, 0, 0, 4, 1);
            _contentGrid.Children.Add(_player);
            
            _playButton = new Button
            {
                Margin = new Thickness(5, 0, 0, 0),
                Content = new Image { Source = Lucide.play },
                Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand(PlayButton_Click),
                Width = 30,
                Height = 30
            };
            
            WPFUtils.SetGridPosition(_playButton, 0, 1, 1, 1);
            _grid.Children.Add(_playButton);
            
            
            _pauseButton = new Button
            {
                Margin = new Thickness(5, 5, 0, 0),
                Content = new Image { Source = Lucide.pause },
                Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand(PauseButton_Click),
                Width = 30,
                Height = 30
            };
            WPFUtils.SetGridPosition(_pauseButton, 1, 1, 1, 1);
            _grid.Children.Add(_pauseButton);
            
            _downloadButton = new Button
            {
                Margin = new Thickness(5, 5, 0, 0),
                Content = new Image { Source = Lucide.download },
                Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand(DownloadButton_Click),
                Width = 30,
                Height = 30
            };
            WPFUtils.SetGridPosition(_downloadButton, 3, 1, 1, 1);
            _grid.Children.Add(_downloadButton);
            
            return _grid;
        }

        private void DownloadButton_Click()
        {
            var dialog = new SaveFileDialog()
            {
                AddExtension = true,
                DefaultExt = ".mp4"
            };
            if (dialog.ShowDialog() ?? false)
            {
                if (!string.IsNullOrWhiteSpace(dialog.FileName))
                {
                    // GetValue may block here while the bytes are fetched by ID and written to the
                    // temp file.
                    File.WriteAllBytes(dialog.FileName, GetValue());
                    System.Windows.MessageBox.Show(
                        $"Success - file saved to: {Environment.NewLine}{dialog.FileName}"
                    );
                    var filename = System.IO.Path.GetDirectoryName(dialog.FileName);
                    // Opens Explorer on the folder that holds the saved file.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        Arguments = filename,
                        FileName = "explorer.exe"
                    });
                    
                }
            }
        }
        
        
        private void PauseButton_Click()
        {
            _player.Pause();
        }

        private async Task LoadVideo()
        {
            // Once the temp file exists, every later call skips all work, so the first video
            // written is the one reused.
            if (!File.Exists(_tempfilename))
            {
                // ??= keeps bytes already held and fetches by ID only when Data is null. Fetched
                // bytes are then cached in _value.
                _value.Data ??= await DigitalFormDocumentFactory.LoadDocumentAsync(_value.ID);
                File.WriteAllBytes(_tempfilename, _value.Data!);
            }
        }
        

        private void PlayButton_Click()
        {
            
            // The continuation runs on the UI synchronization context captured here, because the
            // MediaElement must be driven from the UI thread. Play is called after the load task
            // finishes.
            LoadVideo()
                .ContinueWith(
                    task =>
                    {
                        _player.Play();
                    }, TaskScheduler.FromCurrentSynchronizationContext());

        }

        public override DFLayoutEmbeddedMediaValue GetSerializedValue()
        {
            // Bytes without an ID are saved once, and the returned ID stops later calls from
            // saving again. Example: after SetValue with fresh bytes the ID is Guid.Empty, so the
            // first call saves them and stores the new ID.
            if (_value.Data?.Any() == true && _value.ID == Guid.Empty)
            {
                _value.ID = DigitalFormDocumentFactory.SaveDocument(_value.Data);
            }
            
            return _value;
        }

        public override void SetSerializedValue(DFLayoutEmbeddedMediaValue value)
        {
            _value = value;
            // Only the thumbnail is shown straight away. The video bytes are not touched until
            // play, download or GetValue.
            EmbeddedImageUtilities.LoadImageFromData(_thumbnail, _value.Thumbnail);
        }

        public override byte[] GetValue()
        {
            // Runs the async load on the thread pool and waits for it, so this synchronous getter
            // can return bytes that exist only as a stored document. The caller is blocked until
            // the fetch and the file write finish.
            Task.Run(async () => await LoadVideo().ConfigureAwait(false)).Wait();

            return _value.Data ?? [];
        }

        public override void SetValue(byte[] value)
        {
            // The wrapper has no ID and no thumbnail, so the bytes count as new and are saved on
            // the next GetSerializedValue.
            SetSerializedValue(new DFLayoutEmbeddedMediaValue { Data = value });
        }

        protected override bool IsEmpty()
        {
            // The field is empty only when it has neither a stored ID nor any bytes.
            return _value.ID == Guid.Empty && (_value.Data == null || _value.Data.Length == 0);
        }
    }
}
