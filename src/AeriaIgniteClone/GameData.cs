namespace AeriaIgniteClone
{
    public class NewsItem
    {
        public string Title { get; set; }
        public string Content { get; set; }
    }

    /// <summary>
    /// One Game element of Games.xml. Key names the local folder, the local version file and the
    /// server folder, so it must be usable as a path segment.
    /// </summary>
    public class GameConfig
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Color { get; set; }
        public string ExeName { get; set; }
        /// <summary>
        /// Either an absolute http(s) URL or a path relative to the server address.
        /// </summary>
        public string BannerPath { get; set; }
        public bool IsMaintenance { get; set; }
        public string PatchNotes { get; set; }
        public string Events { get; set; }
        public string Announcements { get; set; }
    }
}
