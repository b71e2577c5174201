/*
 * Lets the user edit a set of named database connection profiles, held in memory as a dictionary
 * of settings objects keyed by profile name, and writes them to local configuration only when OK
 * is pressed. Setup selects a profile, LoadSettings copies that profile's settings into the
 * controls, and nearly every control-change handler calls UnloadSettings, which copies all the
 * controls back into the same settings object. The bLoading flag keeps these two directions apart:
 * while it is set, change events raised by loading or renaming do not write back. Desktop
 * shortcuts, the profile files for import and export, and the auto-update settings are read or
 * written at once, outside the OK/Cancel step.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PRSServer;
using WPF = ObmeLor.WPF;

namespace PrivaTor;

public partial class DataBaseConfiguration : ThemableWindow
{
    /// <summary>
    /// Key of the profile whose settings are shown; it can briefly be null while the list selection
    /// is being replaced.
    /// </summary>
    private String _current = "";
    /// <summary>
    /// Starts true so that control events raised while the window builds are ignored;
    /// OnApplyTemplate clears it once the first profile has been loaded.
    /// </summary>
    private bool bLoading = true;
    private List<String> startscreens = new();

    /// <summary>
    /// Every profile being edited, keyed by its name; the controls edit these objects in place, so
    /// Cancel simply drops them.
    /// </summary>
    private Dictionary<string, DatabaseSettings>            _settings;
    /// <summary>
    /// Only assigned when a local server configuration file exists, which is also the only case in
    /// which LoadSettings can reach the local-server branch.
    /// </summary>
    private Dictionary<string, Server> _servers;

    public DataBaseConfiguration()
    {
        InitializeComponent();

        Help.Content = new Image { Source = WPF.Lucide.circle_help };
        AutoUpdate.Content = new Image { Source = WPF.Lucide.refresh_cw};
        ExportSettings.Content = new Image { Source = WPF.Lucide.download };
        ImportSettings.Content = new Image { Source = WPF.Lucide.upload };

        // Standalone files and the job and purchase-order prefixes are only offered when the
        // version string equals this literal marker.
        bool hasStandalone = CoreUtils.GetVersion().Equals("???");
        bool hasLocal = HasLocalServer();

        if (!hasStandalone)
        {
            // Zero star heights collapse the grid rows, so the hidden options take no space and
            // their labels cannot be clicked.
            StandaloneHeader.Height = new GridLength(0, GridUnitType.Star);
            StandalonePath.Height = new GridLength(0, GridUnitType.Star);
            JobPrefixHeader.Height = new GridLength(0, GridUnitType.Star);
            JobPrefixContent.Height = new GridLength(0, GridUnitType.Star);
            POPrefixHeader.Height = new GridLength(0, GridUnitType.Star);
            POPrefixContent.Height = new GridLength(0, GridUnitType.Star);
        }

        if (!hasLocal)
        {
            LocalHeader.Height = new GridLength(0, GridUnitType.Star);
            LocalSelectionRow.Height = new GridLength(0, GridUnitType.Star);
        }
        else
        {
            // Only database servers from the machine's PRSServer configuration are
            // offered; they are keyed by their Key so a profile can store just the key.
            var servers = GetLocalServerConfiguration().LoadAll().Select(x => x.Value.CreateServer(x.Key))
                .Where(x => x.Type == ServerType.Database).ToDictionary(x => x.Key, x => x);

            // The combo box binds to the dictionary directly, so each item is a KeyValuePair;
            // UnloadSettings casts the selection back to read the Key.
            LocalServerName.Items.Clear();
            _servers = servers;
            LocalServerName.ItemsSource = _servers;
            LocalServerName.DisplayMemberPath = "Value";
        }

        if (!hasStandalone && !hasLocal)
        {
            // If Network is the only option left, its header is hidden and the path control moves
            // to column 0, spanning both columns so it fills the row.
            NetworkHeader.Height = new GridLength(0, GridUnitType.Star);
            NetworkPath.SetValue(Grid.ColumnProperty, 0);
            NetworkPath.SetValue(Grid.ColumnSpanProperty, 2);
        }
        
        // Make 'Lucide.circle_plus' what the 'AddProfile' border looks like.
        var addImage = new ImageBrush(PRS.Shared.Lucide.circle_plus);
        addImage.Stretch = Stretch.Uniform;
        AddProfile.Background = addImage;

    	// Make 'Lucide.circle_x' what the 'DeleteProfile' border looks like.
    	var delImage = new ImageBrush(PRS.Shared.Lucide.circle_x);
    	delImage.Stretch = Stretch.Uniform;
    	DeleteProfile.Background = delImage;

        // Loaded last; Setup runs from OnApplyTemplate and relies on this dictionary being
        // present.
        _settings = new LocalConfiguration<DatabaseSettings>().LoadAll();
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // bLoading is still true here, so the selection change that Setup makes does not reload
        // the fields; Setup loads them itself.
        Setup();

        bLoading = false;
    }

    private LocalConfiguration<ServerSettings> GetLocalServerConfiguration(string section = null)
    {
        // Server settings come from the shared application-data folder; a null section is passed
        // on as an empty string.
        return new LocalConfiguration<ServerSettings>(CoreUtils.GetCommonAppData("PRSServer"), section ?? "");
    }

    private bool HasLocalServer()
    {
        // A local server counts as present only if its configuration file exists, whatever that
        // file contains.
        return File.Exists(GetLocalServerConfiguration().GetFileName());
    }

    /// <summary>
    /// Also re-run after an import, when bLoading is false; then setting SelectedItem loads the
    /// fields through Profiles_SelectionChanged, and LoadSettings loads them a second time.
    /// </summary>
    private void Setup()
    {
        // At least one profile must exist, because the window always shows and edits one; an empty
        // store gets a default "PRS" profile.
        if (!_settings.Any())
        {
            _settings["PRS"] = new DatabaseSettings();
        }


        Profiles.ItemsSource = new ObservableCollection<string>(_settings.Keys);
        _current = _settings.Keys.FirstOrDefault();
        Profiles.SelectedItem = _current;
        // The name equals an existing key, so ProfileName_TextChanged returns without renaming
        // anything.
        ProfileName.Text = _current;
        LoadSettings();
        Profiles.Focus();
    }

    private void Profiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Always taken, even while loading, so the rename path and the deletion path can see the
        // new current key.
        _current = Profiles.SelectedItem as string;
        if (!bLoading)
        {
            bLoading = true;
            ProfileName.Text = _current;
            LoadSettings();
            bLoading = false;
        }
        Focus();
    }

    /// <summary>
    /// Finds the first unused name; with "PRS" and "PRS (1)" taken, the loop tries "PRS (1)"
    /// (nCount becomes 2), finds it taken, and settles on "PRS (2)".
    /// </summary>
    private void AddProfile_MouseUp(object sender, MouseButtonEventArgs e)
    {
        String Base = "PRS";
        int nCount = 1;
        while (_settings.ContainsKey(Base))
        {
            Base = String.Format("PRS ({0})", nCount++);
        }
        _settings[Base] = new DatabaseSettings();
        (Profiles.ItemsSource as ObservableCollection<string>).Add(Base);
        // Selecting the new entry raises Profiles_SelectionChanged, which loads the blank settings
        // into the form.
        Profiles.SelectedItem = Base;
    }

    /// <summary>
    /// The last remaining profile cannot be deleted. Its desktop shortcut is deleted at once, but
    /// the stored section only goes when OK rewrites the configuration.
    /// </summary>
    private void DeleteProfile_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_settings.Keys.Count > 1)
        {
            if (ShortcutExists(_current))
            {
                DeleteShortcut(_current);
            }
            _settings.Remove(_current);
            var profiles = Profiles.ItemsSource as ObservableCollection<string>;
            var currentIndex = profiles.IndexOf(_current);
            profiles.RemoveAt(currentIndex);
            // After removal the index is clamped to the new last item; deleting index 2 of 3
            // selects index Min(2, 1) = 1.
            Profiles.SelectedItem = profiles[Math.Min(currentIndex, Profiles.Items.Count - 1)];
        }
    }

    /// <summary>
    /// Returns without change when no profile is current. bLoading is set for the whole load
    /// because each control assignment below raises a change handler, and UnloadSettings must not
    /// copy a half-filled form back into the profile.
    /// </summary>
    private void LoadSettings()
    {
        if (_current == null || !_settings.ContainsKey(_current))
            return;

        bLoading = true;
        var settings = _settings[_current];

        // The link button's caption records whether a shortcut exists, and CreateLink_Click reads
        // that caption to decide which action to take.
        if (ShortcutExists(_current))
            CreateLink.Content = "Delete Link";
        else
            CreateLink.Content = "Create Link";

        IsActiveCheck.IsChecked = settings.IsActive;

        SplashSelect.Tag = settings.Logo;
        try { 
            // A colour that is missing or cannot be parsed falls back to CornflowerBlue instead of
            // failing the load.
            ColorScheme.SelectedColor = (Color)ColorConverter.ConvertFromString(settings.ColorScheme); 
        }
        catch {
            ColorScheme.SelectedColor = Colors.CornflowerBlue;
        }

        bool hasStandalone = CoreUtils.GetVersion().Equals("???");
        bool hasLocal = HasLocalServer();

        // A stored type that cannot be used on this machine is shown as Service; the stored value
        // only changes if UnloadSettings later runs for this profile.
        var databaseType = settings.DatabaseType;
        if (!hasStandalone && databaseType == DatabaseType.Standalone)
            databaseType = DatabaseType.Service;
        if (!hasLocal && databaseType == DatabaseType.LocalServer)
            databaseType = DatabaseType.Service;

        // Checking a radio button raises Option_Checked, which updates the enabled controls; its
        // call to UnloadSettings does nothing here because bLoading is set.
        StandaloneOption.IsChecked = databaseType == DatabaseType.Standalone;
        if (StandaloneOption.IsChecked == true)
        {
            DBLocation.Text = settings.FileName;
            ServerURLs.Text = "";
            Protocol.SelectedIndex = -1;
            LocalServerName.SelectedItem = null;
        }
        NetworkOption.IsChecked = databaseType == DatabaseType.Service;
        if (NetworkOption.IsChecked == true)
        {
            DBLocation.Text = "";
            ServerURLs.Text = String.Join(";", settings.URLs);
            // The stored protocol is clamped to the list; with three entries, a stored value of 5
            // shows index 2 and a value of -1 shows index 0.
            var index = Math.Max(0, Math.Min((int)settings.Protocol, Protocol.Items.Count - 1));
            Protocol.SelectedIndex = index;
            LocalServerName.SelectedItem = null;
        }
        LocalOption.IsChecked = databaseType == DatabaseType.LocalServer;
        if (LocalOption.IsChecked == true)
        {
            DBLocation.Text = "";
            ServerURLs.Text = "";
            Protocol.SelectedIndex = -1;
            // If no server matches the stored key, FirstOrDefault gives a default pair whose Key
            // is null.
            LocalServerName.SelectedItem = _servers.Where(x => x.Key == settings.LocalServerName).FirstOrDefault();
        }

        SelectOption(databaseType);

        // The login combo box's item order must match the LoginType enum order, because the index
        // and the enum value are cast into each other here and in UnloadSettings.
        LoginType.SelectedIndex = (int)settings.LoginType;
        SelectLogin(settings.LoginType);
        
        // Credentials and auto-login are only shown for the user-name/password login type and are
        // blanked for every other type.
        UserID.Text = settings.LoginType == Selnoto.Classes.LoginType.UserNamePassword ? settings.UserID : "";
        Password.Password = settings.LoginType == Selnoto.Classes.LoginType.UserNamePassword ? settings.Password : "";
        AutoLogin.IsChecked = settings.LoginType == Selnoto.Classes.LoginType.UserNamePassword ? settings.Autologin : false;

        LibraryLocation.Text = settings.LibraryLocation;
        GoogleAPIKey.Text = settings.GoogleAPIKey;
        JobPrefix.Text = settings.JobPrefix;
        PurchaseorderPrefix.Text = settings.PurchaseOrderPrefix;
        
        bLoading = false;
    }

    /// <summary>
    /// Makes a profile name usable as a shortcut file name. Each run of invalid characters becomes
    /// one underscore, so "a//b" gives "a_b". A trailing run of dots, together with any invalid
    /// characters just before it, also becomes one underscore, so "Name.." gives "Name_".
    /// </summary>
    private static string MakeValidFileName(string name)
    {
        // Invalid file characters are \ / : * ? " < > |
        string invalidChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()));

        // This is the regex of the invalid characters.
        string invalidReStr = string.Format(@"([{0}]*\.+$)|([{0}]+)", invalidChars);

        // Replace the invalid characters.
        return Regex.Replace(name, invalidReStr, "_");
    }


    private bool ShortcutExists(String profile)
    {
        // Shortcuts are found by the sanitised profile name on the current user's desktop, so two
        // names that sanitise to the same text share one link.
        return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"{MakeValidFileName(profile)}.lnk"));
    }

    private void DeleteShortcut(String profile)
    {
        String link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"{MakeValidFileName(profile)}.lnk");
        if (File.Exists(link))
        {
            File.Delete(link);
        }
    }

    /// <summary>
    /// Does nothing if a link with this name already exists. The link starts the running executable
    /// with the raw, unsanitised profile name in its /profile argument.
    /// </summary>
    private void CreateShortcut(String profile)
    {

        String link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"{MakeValidFileName(profile)}.lnk");
        if (File.Exists(link))
            return;

        using var shell = new WindowsShortcutFactory.WindowsShortcut
        {
            Path = Process.GetCurrentProcess().MainModule.FileName,
            Arguments = $"/profile=\"{profile}\"",
            Description = $"PRS - {profile}"
        };
        shell.Save(link);
    }

    /// <summary>
    /// Copies every control back into the current profile's settings object; every change handler
    /// calls it, so the object always matches the form. It does nothing while loading, or when the
    /// current key is missing from the dictionary.
    /// </summary>
    private void UnloadSettings()
    {
        if (bLoading)
            return;

        if (!_settings.ContainsKey(_current))
            return;

        var settings = _settings[_current];
        settings.IsActive = IsActiveCheck.IsChecked == true;
        settings.Logo = (byte[])SplashSelect.Tag;
        settings.ColorScheme = ColorScheme.SelectedColor.ToString();

        // The checks run in order, and if no option is checked the type is stored as Service.
        settings.DatabaseType = StandaloneOption.IsChecked == true ? DatabaseType.Standalone :
                                 NetworkOption.IsChecked == true ? DatabaseType.Service :
                                 LocalOption.IsChecked == true ? DatabaseType.LocalServer :
                                 DatabaseType.Service;

        settings.FileName = DBLocation.Text;

        // This reverses the Join in LoadSettings, so "a;b" gives two URLs; an empty box gives one
        // empty string, not an empty array.
        settings.URLs = ServerURLs.Text.Split(";");
        settings.Protocol = (SerializerProtocol)Protocol.SelectedIndex;

        // An empty string is stored when no local server is selected.
        settings.LocalServerName = LocalServerName.SelectedItem != null ? ((KeyValuePair<string, Server>)LocalServerName.SelectedItem).Key : "";

        settings.LoginType = (Selnoto.Classes.LoginType)LoginType.SelectedIndex;

        // For any other login type, the credentials and auto-login are cleared in the stored
        // settings, not only in the form.
        settings.Autologin = settings.LoginType == Selnoto.Classes.LoginType.UserNamePassword ? AutoLogin.IsChecked == true : false;

        settings.UserID = settings.LoginType == Selnoto.Classes.LoginType.UserNamePassword ? UserID.Text : "";
        settings.Password = settings.LoginType == Selnoto.Classes.LoginType.UserNamePassword ? Password.Password : "";

        settings.LibraryLocation = LibraryLocation.Text;

        // Every write resets the provider to its default value, so no other provider survives an
        // edit in this window.
        settings.Provider = default(DatabaseProvider);
        settings.GoogleAPIKey = GoogleAPIKey.Text;
        settings.JobPrefix = JobPrefix.Text;
        settings.PurchaseOrderPrefix = PurchaseorderPrefix.Text;
    }

    private void ProfileName_TextChanged(object sender, TextChangedEventArgs e)
    {
        // bLoading doubles as a re-entry guard: replacing the list entry below raises
        // Profiles_SelectionChanged, and that must not reload the fields over the text being
        // typed.
        // A name that another profile already has, even on the way to a longer name, leaves both
        // profiles as they are.
        if (bLoading || _settings.ContainsKey(ProfileName.Text))
            return;

        bLoading = true;

        // The profile keeps its settings object under the new key, so edits made under the old
        // name carry over.
        var settings = _settings[_current];

        _settings.Remove(_current);
        _settings[ProfileName.Text] = settings;

        var profiles = Profiles.ItemsSource as ObservableCollection<string>;
        var index = profiles.IndexOf(_current);
        // Replacing the selected entry clears the selection, and Profiles_SelectionChanged then
        // sets _current to null, so the old name is kept for the link below.
        var oldName = _current;
        // Example: typing "X" after "PRS" removes key "PRS", stores the same object under "PRSX",
        // and puts "PRSX" in its place in the list.
        profiles[index] = ProfileName.Text;

        // A desktop shortcut is renamed by deleting it and creating a new one, so its /profile
        // argument names the new key.
        if (oldName != null && ShortcutExists(oldName))
        {
            DeleteShortcut(oldName);
            CreateShortcut(ProfileName.Text);
        }

        _current = ProfileName.Text;
        bLoading = false;
    }

    /// <summary>
    /// Only the controls for the selected connection type are enabled; the colour scheme and splash
    /// image belong to standalone profiles.
    /// </summary>
    private void SelectOption(DatabaseType databaseType)
    {
        DBLocation.IsEnabled = databaseType == DatabaseType.Standalone;
        DBButton.IsEnabled = databaseType == DatabaseType.Standalone;
        ColorScheme.IsEnabled = databaseType == DatabaseType.Standalone;

        SplashView.IsEnabled = databaseType == DatabaseType.Standalone;
        SplashSelect.IsEnabled = databaseType == DatabaseType.Standalone;

        ServerURLs.IsEnabled = databaseType == DatabaseType.Service;
        Protocol.IsEnabled = databaseType == DatabaseType.Service;

        LocalServerName.IsEnabled = databaseType == DatabaseType.LocalServer;
    }

    private void DBButton_Click(object sender, RoutedEventArgs e)
    {
        // A save dialog is used with CheckFileExists off, so a database file that does not yet
        // exist can be chosen.
        using (var openFileDialog = new System.Windows.Forms.SaveFileDialog())
        {
            openFileDialog.Filter = "SQLite Database Files (*.dbs)|*.dbs";
            openFileDialog.DefaultExt = "dbs";
            openFileDialog.InitialDirectory = Path.GetDirectoryName(DBLocation.Text); ;   
            openFileDialog.FileName = Path.GetFileName(DBLocation.Text);
            openFileDialog.CheckFileExists = false;
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(openFileDialog.FileName))
            {
                DBLocation.Text = openFileDialog.FileName;
                UnloadSettings();
            }
        }
    }

    private void Option_Checked(object sender, RoutedEventArgs e)
    {
        // Any sender other than the standalone or network option is treated as the local-server
        // option.
        var databaseType = sender == StandaloneOption ? DatabaseType.Standalone : sender == NetworkOption ? DatabaseType.Service : DatabaseType.LocalServer;
        SelectOption(databaseType);
        UnloadSettings();
    }

    /// <summary>
    /// These label handlers only check their option; the work is done by the Checked handler that
    /// this raises.
    /// </summary>
    private void StandaloneLabel_Click(object sender, MouseButtonEventArgs e)
    {
        StandaloneOption.IsChecked = true;
    }

    private void NetworkLabel_Click(object sender, MouseButtonEventArgs e)
    {
        NetworkOption.IsChecked = true;
    }

    private void LocalLabel_Click(object sender, MouseButtonEventArgs e)
    {
        LocalOption.IsChecked = true;
    }

    /// <summary>
    /// Each of the simple handlers from here on writes the whole form back, relying on
    /// UnloadSettings to ignore calls made while loading.
    /// </summary>
    private void LocalServerName_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UnloadSettings();
    }

    private void ServerPort_TextChanged(object sender, TextChangedEventArgs e)
    {
        UnloadSettings();
    }

    private void ServerURL_TextChanged(object sender, TextChangedEventArgs e)
    {
        UnloadSettings();
    }

    private void Protocol_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UnloadSettings();
    }

    private void SelectLogin(Selnoto.Classes.LoginType Login)
    {
        UserID.IsEnabled = Login == Selnoto.Classes.LoginType.UserNamePassword;
        Password.IsEnabled = Login == Selnoto.Classes.LoginType.UserNamePassword;
        AutoLogin.IsEnabled = Login == Selnoto.Classes.LoginType.UserNamePassword;
    }


    /// <summary>
    /// Broadcasts an empty UDP datagram to port 8888 and waits up to 20 seconds for one reply,
    /// which it reads as ASCII text and deserializes into discovery settings. Only the first reply
    /// is used. A timeout or any other exception is logged and turns into a null result.
    /// </summary>
    public static AutoDiscoverySettings AutoDiscoverServer()
    {
        Progress.Show("Looking for available Servers...");

        try
        {
            var client = new UdpClient();
            client.Client.SendTimeout = 10000;
            client.Client.ReceiveTimeout = 20000;
            var data = Encoding.ASCII.GetBytes("");
            // Receive overwrites this endpoint with the sender's address; the wildcard value only
            // supplies a starting value for the ref argument.
            var server = new IPEndPoint(IPAddress.Any, 0);
            client.EnableBroadcast = true;
            client.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, 8888));
            Progress.SetMessage("Scanning local network...");
            var RecvBuffer = client.Receive(ref server);
            AutoDiscoverySettings Result = Encoding.ASCII.GetString(RecvBuffer).Deserialize<AutoDiscoverySettings>();
            client.Close();
            Progress.Close();
            return Result;
        }
        catch (Exception ex)
        {
            Logger.Send(LogType.Error, "", "No server found: " + CoreUtils.FormatException(ex));
            return null;
        }
    }

    private void AutoDiscover_Click(object sender, RoutedEventArgs e)
    {
        Progress.Show("Looking for available Servers...");
        var result = AutoDiscoverServer();
        Progress.Close();

        if (result != null)
        {
            // This assignment renames the current profile to the server's name, unless another
            // profile already has that name, in which case the found values still go into the
            // current profile.
            ProfileName.Text = result.Name;

            IsActiveCheck.IsChecked = true;

            SplashSelect.Tag = result.Logo;

            StandaloneOption.IsChecked = false;
            DBLocation.Text = "";

            NetworkOption.IsChecked = true;
            // The protocol index is clamped the same way as in LoadSettings.
            Protocol.SelectedIndex = Math.Max(0, Math.Min((int)result.Protocol, Protocol.Items.Count - 1));
            ServerURLs.Text = String.Join(";", result.URLs);

            LibraryLocation.Text = result.LibraryLocation;
            GoogleAPIKey.Text = result.GoogleAPIKey == null ? "" : result.GoogleAPIKey;

            MessageBox.Show($"Server found at {string.Join(";", result.URLs)}");

            // The assignments above fire change handlers that each write back; this final call
            // makes sure the finished form is stored.
            UnloadSettings();
        }
        else
            MessageBox.Show("No Server Found!");
    }

    private void LoginType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The login fields are enabled or disabled before the write, so the new login type decides
        // which credentials are kept.
        SelectLogin((Selnoto.Classes.LoginType)LoginType.SelectedIndex);
        UnloadSettings();
    }

    private void LibraryButton_Click(object sender, RoutedEventArgs e)
    {
        using (var openFolderDialog = new System.Windows.Forms.FolderBrowserDialog())
        {
            // A stored path is only used as the dialog's starting folder if it exists.
            if (Directory.Exists(LibraryLocation.Text))
                openFolderDialog.SelectedPath = LibraryLocation.Text;
            if (openFolderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(openFolderDialog.SelectedPath))
            {
                LibraryLocation.Text = openFolderDialog.SelectedPath;
                UnloadSettings();
            }
        }
    }

    private void IsActive_Checked(object sender, RoutedEventArgs e)
    {
        UnloadSettings();
    }

    private void UserID_TextChanged(object sender, TextChangedEventArgs e)
    {
        UnloadSettings();
    }

    private void Password_KeyUp(object sender, KeyEventArgs e)
    {
        UnloadSettings();
    }

    private void AutoLogin_Checked(object sender, RoutedEventArgs e)
    {
        UnloadSettings();
    }

    private void LibraryLocation_TextChanged(object sender, TextChangedEventArgs e)
    {
        UnloadSettings();
    }

    private void UpdateAdmin_Checked(object sender, RoutedEventArgs e)
    {
        UnloadSettings();
    }

    private void GoogleAPIKey_TextChanged(object sender, TextChangedEventArgs e)
    {
        UnloadSettings();
    }

    private void JobPrefix_TextChanged(object sender, TextChangedEventArgs e)
    {
        UnloadSettings();
    }

    private void PurchaseOrderPrefix_TextChanged(object sender, TextChangedEventArgs e)
    {
        UnloadSettings();
    }

    private void ColorScheme_OnSelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<Color?> e)
    {
        UnloadSettings();
    }

    private void SplashSelect_Click(object sender, RoutedEventArgs e)
    {
        using (var openFileDialog = new System.Windows.Forms.OpenFileDialog())
        {
            openFileDialog.Filter = "Image Files (*.bmp; *.jpg; *.jpeg; *.png)|*.bmp;*.jpg;*.jpeg;*.png";
            openFileDialog.DefaultExt = "png";
            openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            openFileDialog.Multiselect = false;
            openFileDialog.CheckFileExists = true;
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(openFileDialog.FileName))
            {
                // The picked image is sized by ImageUtils.Adjust against a 450 by 450 bound and
                // kept as a byte array in the button's Tag, which is where LoadSettings and
                // UnloadSettings exchange the logo.
                var image = System.Drawing.Image.FromFile(openFileDialog.FileName);

                var newSize = ImageUtils.Adjust(image.Size, 450, 450);
                image = new System.Drawing.Bitmap(image, newSize);

                SplashSelect.Tag = new System.Drawing.ImageConverter().ConvertTo(image, typeof(byte[]));

                UnloadSettings();
            }
        }
    }

    private void SplashView_Click(object sender, RoutedEventArgs e)
    {

        // Nothing is opened when there is no logo or when the logo has no bytes.
        byte[]? Data = SplashSelect.Tag != null ? (byte[])SplashSelect.Tag : null;
        if ( Data == null || !Data.Any()) return;

        var imageType = ImageUtils.GetImageType(Data);
        // The temporary file gets an extension from the detected image type, so the shell opens it
        // with the matching viewer.
        var filename = Path.ChangeExtension(Path.GetTempFileName(), $"{imageType}");
        File.WriteAllBytes(filename, Data);
        Process.Start(new ProcessStartInfo
        {
            Verb = "open",
            WindowStyle = ProcessWindowStyle.Normal,
            FileName = filename,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// The caption set by LoadSettings decides the action, so the button toggles between deleting
    /// and creating the current profile's shortcut.
    /// </summary>
    private void CreateLink_Click(object sender, RoutedEventArgs e)
    {
        var button = sender as Button;
        var content = button.Content as String;
        if (String.Equals("Delete Link", content))
        {
            DeleteShortcut(_current);
            button.Content = "Create Link";
        }
        else
        {
            CreateShortcut(_current);
            button.Content = "Delete Link";
        }
    }

    /// <summary>
    /// Every stored section is deleted before the profiles are saved, so profiles that were deleted
    /// or renamed here also disappear from storage.
    /// </summary>
    private void OKButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var section in new LocalConfiguration<DatabaseSettings>().Sections())
        {
            new LocalConfiguration<DatabaseSettings>(section).Delete();
        }

        foreach (var key in _settings.Keys)
        {
            new LocalConfiguration<DatabaseSettings>(key).Save(_settings[key]);
        }

        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Profile edits live only in _settings and are dropped here, but any shortcut, auto-update or
    /// export changes already made remain.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Exports every profile as one serialized dictionary, the same format that Import_Click reads.
    /// </summary>
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        using var saveDialog = new System.Windows.Forms.SaveFileDialog();
        saveDialog.Filter = "Settings Files (*.settings)|*.settings";
        saveDialog.DefaultExt = "settings";
        saveDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (saveDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(saveDialog.FileName))
        {
            var json = _settings.Serialize();
            File.WriteAllText(saveDialog.FileName, json);
            MessageBox.Show("Settings exported!");
        }
    }

    /// <summary>
    /// Writes only the current profile, under its own file type, and suggests its name as the file
    /// name.
    /// </summary>
    private void ExportOne_Click(object sender, RoutedEventArgs e)
    {
        if (!_settings.TryGetValue(_current, out var setting))
            return;

        using var saveDialog = new System.Windows.Forms.SaveFileDialog();
        saveDialog.Filter = "PRS Connection Files (*.prsconnection)|*.prsconnection";
        saveDialog.DefaultExt = "prsconnection";
        saveDialog.FileName = _current + ".prsconnection";
        saveDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        if (saveDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK &&
            !string.IsNullOrWhiteSpace(saveDialog.FileName))
        {
            var json = setting.Serialize();
            File.WriteAllText(saveDialog.FileName, json);
            MessageBox.Show("Connection File created!");
        }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        using (var openFileDialog = new System.Windows.Forms.OpenFileDialog())
        {
            openFileDialog.Filter = "Settings Files (*.settings)|*.settings";
            openFileDialog.DefaultExt = "settings";
            openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            openFileDialog.Multiselect = false;
            openFileDialog.CheckFileExists = true;
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(openFileDialog.FileName))
            {
                var json = File.ReadAllText(openFileDialog.FileName);
                // The imported dictionary replaces every profile in memory; profiles not in the
                // file are removed from storage when OK is pressed.
                _settings = json.Deserialize<Dictionary<string, DatabaseSettings>>();
                Setup();
            }
        }
    }

    private void AutoUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Changes are made to an editable copy, and only copied back and saved when the dialog
        // returns true, independently of this window's OK or Cancel.
        var settings = App.AutoUpdateSettings.ToEditable();

        var buttons = new DynamicEditorButtons();
        buttons.Add(
            new DynamicEditorButton("", WPF.Lucide.circle_help, null, (o, e) =>
            {
                ShowHelp("Automatic_Updates");
            }));

        var dialog = new DynamicEditorForm(typeof(EditableAutoUpdateSettings), buttons: buttons)
        {
            OnDefineLookups = editor =>
            {
                // Each lookup column gets its values from its editor definition, called with an
                // empty collection.
                var values = ((ILookupEditor)editor.EditorDefinition).Values(editor.ColumnName, []);
                editor.LoadLookups(values);
            },
            OnDefineEditor = PropertyEditor_OnDefineEditor,
            Items = [settings],
        };
        if (dialog.ShowDialog() == true)
        {
            App.AutoUpdateSettings.FromEditable(settings);
            new LocalConfiguration<AutoUpdateSettings>().Save(App.AutoUpdateSettings);
        }
    }

    /// <summary>
    /// Every column except Elevated gets a NullEditor; Elevated alone gets null.
    /// </summary>
    private BaseEditor? PropertyEditor_OnDefineEditor(object item, DynamicGridColumn column)
    {
        if (!string.Equals(column.ColumnName, nameof(EditableAutoUpdateSettings.Elevated)))
        {
            return new NullEditor();
        }
        return null;
    }

    /// <summary>
    /// Opens the help page for the given topic with the shell's default handler.
    /// </summary>
    private void ShowHelp(string slug)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = @"https://help.example/wiki/index.php/" + slug,
            UseShellExecute = true
        });
    }

    private void ShowHelp_OnClick(object sender, RoutedEventArgs e)
    {
        ShowHelp("Database_Configuration");
    }
}
