using Microsoft.Win32;
using System.Windows;

namespace AeriaIgniteClone
{
    public partial class Settings : Window
    {
        private GameConfig _game;
        private const string OptionsKey = @"Software\TeldaDex";

        public Settings(GameConfig selectedGame)
        {
            InitializeComponent();
            _game = selectedGame;
            LoadGameNews();
            ChkAutoStart.IsChecked = Option("AutoStart");
            ChkAutoUpdate.IsChecked = Option("AutoUpdate");
            ChkTray.IsChecked = Option("MinimizeToTray");
        }

        // Gespeicherte Einstellung aus HKCU\Software\TeldaDex lesen
        internal static bool Option(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(OptionsKey))
                return key?.GetValue(name)?.ToString() == "True";
        }

        private void LoadGameNews()
        {
            if (_game == null) return;
            
            // Direkte Zuweisung, die Texte kommen als Strings aus der XML
            TxtPatch.Text = _game.PatchNotes ?? "-";
            TxtEvents.Text = _game.Events ?? "-";
            TxtAnnouncements.Text = _game.Announcements ?? "-";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(OptionsKey))
            {
                // Stored as strings so Option can compare the text.
                key.SetValue("AutoStart", (ChkAutoStart.IsChecked == true).ToString());
                key.SetValue("AutoUpdate", (ChkAutoUpdate.IsChecked == true).ToString());
                key.SetValue("MinimizeToTray", (ChkTray.IsChecked == true).ToString());
            }

            // Mit Windows starten: Eintrag unter Run setzen oder entfernen
            using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                // Stores the path of whichever copy is running. Removing a missing value does not
                // throw because of the false argument.
                if (ChkAutoStart.IsChecked == true) run.SetValue("TeldaDex", $"\"{System.Reflection.Assembly.GetExecutingAssembly().Location}\"");
                else run.DeleteValue("TeldaDex", false);
            }

            MessageBox.Show("Settings saved");
            this.Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
