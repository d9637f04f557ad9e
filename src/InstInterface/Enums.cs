/*
 * Shared enums: the operation an instruction's Install carries out, the wizard pages PageControl
 * moves between, and the kind of unattended install chosen with the -type switch.
 */
namespace InstInterface
{
    public enum ProductInstructionStatusEnum
    {
        Install,
        Reinstall,
        Update,
        WaitSelectProduct,
        /// <summary>
        /// ZenvalorPosterInstruction.Install branches to removal only on this value.
        /// </summary>
        Delete,
        Inactive
    }

    public enum PageName
    {
        PageWelcome,
        PageInspect,
        PageProducts,
        PageInstallPath,
        PageExternalAssemblies,
        PageLogin,
        PageRegistration,
        PageLicense,
        PageUninstall,
        PageInstall,
        PageSuccess,
        PageError
    }

    public enum SilentInstallationType
    {
        /// <summary>Только отдельно стоящая установка</summary>
        OnlyTool,
        /// <summary>Только обновление установленной версии</summary>
        OnlyLibrary
    }
}
