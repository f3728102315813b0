using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;

namespace AeriaIgniteClone
{
    public partial class MainWindow : Window
    {
        private string rootPath;
        private LauncherStatus _status; 
        private TaskbarIcon trayIcon;

        private string targetOnlineVersion;
        /// <summary>
        /// An empty key means no selection; CheckVersion and StartGame then do nothing.
        /// </summary>
        private string _currentGameKey = ""; // Startet leer
        private List<GameConfig> _gameList = new List<GameConfig>();
        private Stopwatch downloadStopwatch = new Stopwatch();
        private static Mutex _mutex;
        // Adresse des Update-Servers (mit abschließendem Schrägstrich), per TELDADEX_SERVER änderbar
        private static readonly string ServerUrl = Environment.GetEnvironmentVariable("TELDADEX_SERVER") ?? "https://updates.example/";

        public MainWindow()
        {
            bool createdNew;
            // Named, initially owned mutex. The static field keeps it referenced while the
            // launcher runs. A second instance shuts down before the window is initialised.
            _mutex = new Mutex(true, "TeldaDexLauncher", out createdNew);

            if (!createdNew)
            {
                MessageBox.Show("Launcher läuft bereits!");
                Application.Current.Shutdown();
                return;
            }

            InitializeComponent();
            InitializeTray();
            rootPath = AppDomain.CurrentDomain.BaseDirectory;
            
            LoadLauncherConfig();

            // Kein Spiel beim Start auswählen
            this.Status = LauncherStatus.noGameSelected;
            if (ProgressBarGrid != null) ProgressBarGrid.Visibility = Visibility.Hidden; 
        }

        private void LoadLauncherConfig()
        {
            string url = ServerUrl + "Games.xml";
            try
            {
                using (WebClient client = new WebClient())
                {
                    string xmlContent = client.DownloadString(url);
                    XDocument xml = XDocument.Parse(xmlContent);

                    var maintNode = xml.Element("IgniteConfig")?.Element("Maintenance");
                    // A global maintenance flag ("true" in any case) shows the element text and
                    // ends the launcher before any game is listed.
                    if (maintNode != null && maintNode.Attribute("active")?.Value.ToLower() == "true")
                    {
                        MessageBox.Show(maintNode.Value, "Maintenance", MessageBoxButton.OK, MessageBoxImage.Warning);
                        Application.Current.Shutdown();
                        return;
                    }

                    // Game elements are found at any depth. Missing child elements become null,
                    // and IsMaintenance is true only for the text "true" in any case.
                    _gameList = xml.Descendants("Game").Select(x => new GameConfig
                    {
                        Key = x.Element("Key")?.Value,
                        Title = x.Element("Title")?.Value,
                        Description = x.Element("Description")?.Value,
                        Color = x.Element("Color")?.Value,
                        ExeName = x.Element("ExeName")?.Value,
                        BannerPath = x.Element("Banner")?.Value,
                        IsMaintenance = x.Element("IsMaintenance")?.Value?.ToLower() == "true",
                        PatchNotes = x.Element("News")?.Element("PatchNotes")?.Value,
                        Events = x.Element("News")?.Element("Events")?.Value,
                        Announcements = x.Element("News")?.Element("Announcements")?.Value
                    }).ToList();

                    this.Dispatcher.Invoke(() => { this.GamesListControl.ItemsSource = _gameList; });
                }
            }
            catch (Exception ex) { MessageBox.Show("Fehler beim Laden der Online-Konfiguration: " + ex.Message); }
        }


        

        /// <summary>
        /// The setter marshals to the UI thread with Invoke, so it may be called from the
        /// extraction thread. States without a colour keep the previous background.
        /// </summary>
        internal LauncherStatus Status
        {
            get { return _status; }
            set
            {
                _status = value;
                this.Dispatcher.Invoke(() => {
                    switch (_status)
                    {
                        case LauncherStatus.noGameSelected:
                            BtnPlay.Content = "Select a Game";
                            BtnPlay.IsEnabled = false;
                            break;
                        case LauncherStatus.maintenance:
                            BtnPlay.Content = "MAINTENANCE";
                            BtnPlay.IsEnabled = false;
                            BtnPlay.Background = System.Windows.Media.Brushes.Gray;
                            break;
                        case LauncherStatus.ready:
                            BtnPlay.Content = "PLAY NOW";
                            BtnPlay.IsEnabled = true;
                            BtnPlay.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 167, 69));
                            break;
                        case LauncherStatus.updateAvailable:
                            BtnPlay.Content = "UPDATE";
                            BtnPlay.IsEnabled = true;
                            BtnPlay.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 128, 0));
                            break;
                        case LauncherStatus.downloading:
                            BtnPlay.Content = "DOWNLOADING...";
                            BtnPlay.IsEnabled = false;
                            break;
                        case LauncherStatus.extracting:
                            BtnPlay.Content = "INSTALLING...";
                            BtnPlay.IsEnabled = false;
                            break;
                        case LauncherStatus.failed:
                            BtnPlay.Content = "RETRY";
                            BtnPlay.IsEnabled = true;
                            break;
                    }
                });
            }
        }

        // --- Fenster UI ---
        private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left) this.DragMove(); }
        /// <summary>
        /// The setting is read from the registry on every click. A hidden window comes back through
        /// the tray icon.
        /// </summary>
        private void BtnMinimize_Click(object sender, RoutedEventArgs e) { if (Settings.Option("MinimizeToTray")) { Hide(); ShowInTaskbar = false; } else WindowState = WindowState.Minimized; }
        private void BtnClose_Click(object sender, RoutedEventArgs e) { Application.Current.Shutdown(); }

        private async void BtnLogin_Click(object sender, RoutedEventArgs e) 
        { 
            StatusText.Visibility = Visibility.Visible;
            StatusText.Text = "Authenticating...";
            await Task.Delay(1000); 
            MessageBox.Show("Login Server Connection established.", "Login", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // --- Spielwahl Logik ---
        private void GameButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is GameConfig selectedGame)
            {
                SelectGameByKey(selectedGame.Key);
            }
        }

        private void SelectGameByKey(string key)
        {
            // Ordinal key match; an unknown key leaves the current selection unchanged.
            var game = _gameList.FirstOrDefault(g => g.Key == key);
            if (game == null) return;

            _currentGameKey = game.Key;
            BannerTitle.Visibility = Visibility.Hidden;
            GameTitleText.Text = game.Title;
            GameDescText.Text = game.Description;

            try {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                
                // Prüfe ob BannerPath eine URL ist oder lokaler Pfad
                if (!string.IsNullOrEmpty(game.BannerPath) && game.BannerPath.StartsWith("http"))
                {
                    bitmap.UriSource = new Uri(game.BannerPath, UriKind.Absolute);
                }
                else
                {
                    // Falls relativer Pfad: relativ zur Server-Adresse
                    string url = ServerUrl + (game.BannerPath ?? "").Replace("\\", "/");
                    bitmap.UriSource = new Uri(url, UriKind.Absolute);
                }
                
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                BannerImage.Fill = new ImageBrush(bitmap) { Stretch = Stretch.UniformToFill };
            } catch {
                // Fallback to the game's Color text, such as a hex value or a named colour; a null
                // or unparsable value gives black.
                try { BannerImage.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(game.Color)); }
                catch { BannerImage.Fill = Brushes.Black; }
            }
            this.Dispatcher.Invoke(() => {
                Event1Text.Text = game.Events ?? "No Event";
                Event2Text.Text = game.Announcements ?? "No Announcements";
                FounderText.Text = game.PatchNotes ?? "Founder Packs Soon";
            });

            // A game under maintenance never queries its version.
            if (game.IsMaintenance) this.Status = LauncherStatus.maintenance;
            else CheckVersion();
        }

        private void CheckVersion()
{
    if (string.IsNullOrEmpty(_currentGameKey)) return;
    string gamePath = Path.Combine(rootPath, _currentGameKey);
    // The version file sits beside the game folder, not inside it, so the sync step in
    // ExtractAndCleanup never deletes it.
    string versionFile = Path.Combine(rootPath, _currentGameKey + "_version.txt");

    // Online-Version holen, auch für die Erstinstallation (sie schreibt diese Version)
    try
    {
        WebClient client = new WebClient();
        string vUrl = ServerUrl + _currentGameKey + "/version.txt";

        // The handler runs after DownloadStringAsync has returned. The client is disposed here,
        // not with a using block, because it must live until the download completes.
        client.DownloadStringCompleted += (s, e) => {
            client.Dispose();
            if (e.Error == null)
            {
                targetOnlineVersion = e.Result.Trim();
                
                // Fehlt der Ordner oder die VersionFile, ist es ein Download
                if (!Directory.Exists(gamePath) || !File.Exists(versionFile))
                {
                    Status = LauncherStatus.updateAvailable;
                    BtnPlay.Content = "INSTALL";
                }
                else
                {
                    string localV = File.ReadAllText(versionFile);
                    // Exact string comparison: any difference counts as an update, older or newer.
                    // The online text is trimmed, so the file must hold exactly the trimmed value
                    // that ExtractAndCleanup writes.
                    if (localV != targetOnlineVersion)
                    {
                        Status = LauncherStatus.updateAvailable;
                        // AutoUpdate applies only to an existing install; a first install always
                        // waits for a click.
                        if (Settings.Option("AutoUpdate")) StartPatching();
                    }
                    else
                    {
                        Status = LauncherStatus.ready;
                    }
                }
            }
            else 
            {
                Status = LauncherStatus.failed;
            }
        };
        client.DownloadStringAsync(new Uri(vUrl));
    }
    catch
    {
        Status = LauncherStatus.failed;
    }
}

        private void BtnPlay_Click(object sender, RoutedEventArgs e)
        {
            // Failed leads to a new download, whether the failure came from the version check, the
            // download or the install.
            if (Status == LauncherStatus.ready) StartGame();
            else if (Status == LauncherStatus.updateAvailable || Status == LauncherStatus.failed) StartPatching();
        }

        private void StartPatching()
        {
            ProgressBarGrid.Visibility = Visibility.Visible;
            Status = LauncherStatus.downloading;
            // Spiel und Version dieses Downloads festhalten, eine andere Spielwahl ändert sie nicht
            string gameKey = _currentGameKey, version = targetOnlineVersion;
            // The archive is saved next to the launcher, outside the game folder, so the sync step
            // does not touch it. An earlier file with the same name is overwritten.
            string zipPath = Path.Combine(rootPath, gameKey + ".zip");
            string dUrl = ServerUrl + gameKey + "/Build.zip";
            WebClient client = new WebClient();
            client.DownloadProgressChanged += (s, e) => {
                DownloadProgressBar.Value = e.ProgressPercentage;
                // The 0.001 s keeps the division finite just after Restart. Example: 5,242,880
                // bytes after 2 s gives 2,621,440 B/s, shown as 2.5 MB/s.
                double speed = e.BytesReceived / (downloadStopwatch.Elapsed.TotalSeconds + 0.001);
                StatusText.Text = $"Downloading: {e.ProgressPercentage}% ({(speed / 1024 / 1024).ToString("0.0")} MB/s)";
            };
            client.DownloadFileCompleted += (s, e) => {
                client.Dispose();
                downloadStopwatch.Stop();
                if (e.Error == null) ExtractAndCleanup(zipPath, gameKey, version);
                else Status = LauncherStatus.failed;
            };
            downloadStopwatch.Restart();
            // Returns at once; completion arrives through DownloadFileCompleted, which also
            // disposes the client.
            client.DownloadFileAsync(new Uri(dUrl), zipPath);
        }

        private void ExtractAndCleanup(string zipPath, string gameKey, string version)
{
    Status = LauncherStatus.extracting;
    string gameFolder = Path.Combine(rootPath, gameKey);
    
    // Ordner erstellen, falls er nicht existiert
    if (!Directory.Exists(gameFolder))
    {
        Directory.CreateDirectory(gameFolder);
    }

    // Extraction runs on its own thread so the window stays responsive. Every UI access goes
    // through the Dispatcher or the Status setter.
    Thread thread = new Thread(() => {
        try {
            using (ZipFile zip = ZipFile.Read(zipPath)) {
                // Sync-Logik: Dateien löschen, die nicht im ZIP sind
                HashSet<string> filesInZip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ZipEntry entry in zip) {
                    // Both sides go through GetFullPath and a case-insensitive set, so zip entries
                    // and files from GetFiles compare equal despite separator and casing
                    // differences. Directory entries add folder paths, which never match a file.
                    string fullPath = Path.Combine(gameFolder, entry.FileName.Replace('/', '\\'));
                    filesInZip.Add(Path.GetFullPath(fullPath));
                }

                if (Directory.Exists(gameFolder)) {
                    // Runs before extraction. It removes only files; empty folders remain. A file
                    // that cannot be deleted is skipped silently.
                    foreach (string file in Directory.GetFiles(gameFolder, "*.*", SearchOption.AllDirectories)) {
                        if (!filesInZip.Contains(Path.GetFullPath(file))) {
                            try { File.Delete(file); } catch { }
                        }
                    }
                }

                int total = zip.Count;
                int current = 0;
                foreach (ZipEntry entry in zip) {
                    current++;
                    // Overwrites files kept from the previous install, so the folder ends up
                    // matching the archive.
                    entry.Extract(gameFolder, ExtractExistingFileAction.OverwriteSilently);
                    // Invoke blocks until the UI has run, so current and entry are read before the
                    // loop advances. Example: entry 3 of 8 shows 37 %.
                    this.Dispatcher.Invoke(() => {
                        DownloadProgressBar.Value = (int)(((double)current / total) * 100);
                        StatusText.Text = $"Installing: {entry.FileName}";
                    });
                }
            }

            // Reached only after every entry has extracted. On an exception the archive stays and
            // no version file is written, so the next check still reports an update.
            File.Delete(zipPath);

            // Versionsdatei schreiben: Launcher-Ordner/Key_version.txt
            string localVersionPath = Path.Combine(rootPath, gameKey + "_version.txt");
            // Written last, so its presence marks a finished install of this version.
            File.WriteAllText(localVersionPath, version);

            this.Dispatcher.Invoke(() => {
                ProgressBarGrid.Visibility = Visibility.Hidden;
                Status = LauncherStatus.ready;
                MessageBox.Show("Update completed!", "Success");
            });
        } catch (Exception ex) {
            this.Dispatcher.Invoke(() => { MessageBox.Show("Error: " + ex.Message); });
            Status = LauncherStatus.failed;
        }
    });
    thread.Start();

}

    /// <summary>
    /// The first call copies the running executable to AppData\TeldaDex and restarts from there.
    /// The registry entries are written only when running from that copy, so the menu always points
    /// to the AppData path.
    /// </summary>
    public static void AddContextMenuEntries()
    {
        try
        {
            string currentPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string appDataFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TeldaDex");
            string appDataPath = System.IO.Path.Combine(appDataFolder, "TeldaDex.exe");

            //  Ordner erstellen, falls er nicht existiert
            if (!System.IO.Directory.Exists(appDataFolder))
            {
                System.IO.Directory.CreateDirectory(appDataFolder);
            }

            // Wenn das Programm noch nicht im AppData-Ordner liegt, erst dorthin kopieren
            if (!currentPath.Equals(appDataPath, StringComparison.OrdinalIgnoreCase))
            {
                System.IO.File.Copy(currentPath, appDataPath, true);
                // Programm aus dem AppData-Ordner neu starten und diese Instanz schließen
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = appDataPath,
                    UseShellExecute = true
                });
                System.Windows.Application.Current.Shutdown();
                return;
            }

            //  Registry-Einträge mit Pfad zum AppData-Ordner erstellen
            using (var key = Registry.ClassesRoot.CreateSubKey(@"Directory\Background\shell\TeldaDex"))
            {
                key.SetValue(null, "TeldaDex");
                using (var commandKey = key.CreateSubKey("command"))
                {
                    // The path is quoted so the command works when it contains spaces.
                    commandKey.SetValue(null, $"\"{appDataPath}\"");
                }
            }

            using (var key = Registry.ClassesRoot.CreateSubKey(@"Directory\Background\shell\Ignite"))
            {
                key.SetValue(null, "Ignite");
                using (var commandKey = key.CreateSubKey("command"))
                {
                    commandKey.SetValue(null, $"\"{appDataPath}\"");
                }
            }

            MessageBox.Show("Kontextmenüeinträge wurden erfolgreich hinzugefügt.", "Erfolg", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Fehler beim Hinzufügen der Kontextmenüeinträge: {ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

        private void StartGame()
        {
            var game = _gameList.FirstOrDefault(g => g.Key == _currentGameKey);
            if (game == null) return;
            string exePath = Path.Combine(rootPath, _currentGameKey, game.ExeName);
            if (File.Exists(exePath)) {
                // The working directory is the executable's folder, so the game finds its relative
                // files. The launcher exits once the game has started.
                Process.Start(new ProcessStartInfo(exePath) { WorkingDirectory = Path.GetDirectoryName(exePath) });
                Application.Current.Shutdown();
            }
            else { MessageBox.Show("Executable not found: " + exePath); Status = LauncherStatus.failed; }
        }

        private void InitializeTray()
        {
            this.trayIcon = new TaskbarIcon
            {
                ToolTipText = "TeldaDex",
                Visibility = Visibility.Visible,
                ContextMenu = (ContextMenu)Application.Current.Resources["TrayMenu"]
            };

            // This relies on the TrayMenu resource order: item 0 opens the window, item 1 exits.
            this.trayIcon.TrayMouseDoubleClick += (s, e) => ShowWindow();
            ((MenuItem)trayIcon.ContextMenu.Items[0]).Click += Tray_Open;
            ((MenuItem)trayIcon.ContextMenu.Items[1]).Click += Tray_Exit;
        }

        private void ShowWindow()
        {
            this.Show();
            this.WindowState = WindowState.Normal;
            this.ShowInTaskbar = true;
            this.Activate();
        }

        private void Tray_Open(object sender, RoutedEventArgs e) => ShowWindow();
        private void Tray_Exit(object sender, RoutedEventArgs e)
        {
            // The tray icon is disposed before shutdown so it does not stay in the notification
            // area.
            trayIcon.Dispose();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// This nested type is distinct from the namespace-level NewsItem. Inside MainWindow the
        /// name resolves to this one.
        /// </summary>
        public class NewsItem
        {
            public string Title { get; set; }
            public string Content { get; set; }
            public string Url { get; set; }
        }



        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
             var selectedGame = _gameList.FirstOrDefault(g => g.Key == _currentGameKey);

             if (selectedGame == null)
            {
                MessageBox.Show("Bitte zuerst ein Spiel auswählen.");
                return;
            }

            var settings = new Settings(selectedGame);
            settings.ShowDialog(); // Öffnet das Fenster modal
        }

    }
    internal enum LauncherStatus { ready, failed, downloading, extracting, updateAvailable, noGameSelected, maintenance }
}
