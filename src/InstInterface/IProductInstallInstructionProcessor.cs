/*
 * Contract through which an installation reads the chosen install paths and the user's abort flag,
 * and reports progress, errors and its final success or failure.
 */
namespace InstInterface
{
    /// <summary>
    /// Исполнитель инструкции: получает ход и итог установки.
    /// </summary>
    public interface IProductInstallInstructionProcessor
    {
        string InstallPath { get; set; }
        string ChosenPath { get; set; }
        bool IsAbortedByUser { get; set; }
        void ReportProgress(string operationName, int progressState, bool writeToLog = true);
        void InstallProcessError(string errorTitle, string errorMessage);
        void InstallProcessDone(bool isSuccess);
    }
}
