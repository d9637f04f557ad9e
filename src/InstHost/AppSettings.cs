namespace InstHost
{
    /// <summary>
    /// Настройки запуска установщика.
    /// </summary>
    public class AppSettings
    {
        public static AppSettings Instance { get; } = new AppSettings();

        /// <summary>Запуск в режиме удаления (-uninstall)</summary>
        public bool Uninstall { get; set; }
    }
}
