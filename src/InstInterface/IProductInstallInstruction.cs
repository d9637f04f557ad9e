/*
 * Contract for a product's installer. It describes the product, lists its system requirements,
 * holds licenses and custom parameters, and carries out Status through Install.
 */
using System.Collections.Generic;
using InstInterface.Requirements;

namespace InstInterface
{
    /// <summary>
    /// Инструкция установки продукта.
    /// </summary>
    public interface IProductInstallInstruction
    {
        ProductDescription ProductDescription { get; }
        ProductInstructionStatusEnum Status { get; set; }
        /// <summary>
        /// ZenvalorPosterInstruction derives the install root from this product's InstallDir when
        /// neither InstallPath nor ChosenPath is set.
        /// </summary>
        ProductDescription UpdatedProduct { get; set; }
        IProductInstallInstructionProcessor InstructionProcessor { get; set; }
        bool OnlyUpdateOldVersion { get; }
        string SaleId { get; set; }
        string OldExternalAssembliesPath { get; set; }
        bool UninstallIsDeleteFromAppData { get; set; }
        bool UninstallIsDeleteFromProgramFiles { get; set; }
        List<ILicense> Licenses { get; }
        string GetCustomParam(string name);
        void AddCustomParam(string name, string value);
        List<ProductRequirement> GetRequirements();
        /// <summary>Выполняет Status (установка, переустановка, обновление, удаление)</summary>
        void Install();
    }
}
