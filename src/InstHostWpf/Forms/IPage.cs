namespace InstHostWpf.Forms
{
    /// <summary>
    /// Страница мастера установки.
    /// </summary>
    public interface IPage
    {
        /// <summary>Нужно ли после Prepare выполнить DoWork (в фоне)</summary>
        bool IsWorkNeeded();
        void DoWork();
        void Pause();
        void Continue();
        void Prepare(object param = null);
    }
}
