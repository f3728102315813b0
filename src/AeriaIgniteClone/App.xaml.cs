namespace AeriaIgniteClone
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        public App()
        {
            // Vor dem Hauptfenster: nach %AppData% umziehen oder Kontextmenü eintragen
            AeriaIgniteClone.MainWindow.AddContextMenuEntries();
        }
    }
}
