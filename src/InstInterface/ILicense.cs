namespace InstInterface
{
    public interface ILicense
    {
        /// <summary>Записывает файл лицензии (*.license) в папку</summary>
        void Save(string directory);
    }
}
