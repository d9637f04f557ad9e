namespace InstInterface.Requirements
{
    /// <summary>
    /// Требование продукта к системе.
    /// </summary>
    public abstract class ProductRequirement
    {
        public bool NoAddSoftware { get; set; }
        public bool IsAvailable { get; set; }
        public bool BreakProccess { get; set; }
        public bool NeedReboot { get; set; }
        public string WarningText { get; set; }
        public string ExternalLink { get; set; }

        /// <summary>Проверяет требование и заполняет свойства</summary>
        public abstract void Define();
    }
}
