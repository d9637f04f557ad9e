using System;

namespace InstInterface
{
    /// <summary>
    /// Описание продукта: устанавливаемого или уже установленного.
    /// </summary>
    public class ProductDescription
    {
        public string Manufacturer { get; set; }
        public string Name { get; set; }
        public string Locale { get; set; }
        public string Version { get; set; }
        public int TypeID { get; set; }
        /// <summary>Размер установленного продукта, МБ</summary>
        public long ProductSize { get; set; }
        public DateTime BuildDate { get; set; }
        public string BuildId { get; set; }
        public string InstallDir { get; set; }
    }
}
