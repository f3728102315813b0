using System.Windows;

namespace AeriaIgniteClone
{
    public partial class Settings : Window
    {
        private GameConfig _game;

        public Settings(GameConfig selectedGame)
        {
            InitializeComponent();
            _game = selectedGame;
            LoadGameNews();
        }

        private void LoadGameNews()
        {
            if (_game == null) return;
            
            // Direkte Zuweisung, da jetzt strikt Strings aus der XML kommen
            TxtPatch.Text = _game.PatchNotes ?? "-";
            TxtEvents.Text = _game.Events ?? "-";
            TxtAnnouncements.Text = _game.Announcements ?? "-";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Settings saved");
            this.Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
