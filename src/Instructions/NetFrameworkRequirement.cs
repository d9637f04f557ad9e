/*
 * Marks the requirement available when the Release value under the .NET Framework 4 setup key is
 * an integer no lower than Net48Release.
 */
using InstInterface.Requirements;
using Microsoft.Win32;

namespace Instructions
{
    /// <summary>
    /// Требование: установлен .NET Framework 4.8.
    /// </summary>
    public class NetFrameworkRequirement : ProductRequirement
    {
        private const int Net48Release = 528040;

        public override void Define()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                // A missing key, a missing value or a non-integer value all fail the pattern, so
                // IsAvailable becomes false and the warning below is filled in.
                IsAvailable = key?.GetValue("Release") is int release && release >= Net48Release;
            }
            if (!IsAvailable)
            {
                WarningText = "Для работы программы необходим Microsoft .NET Framework 4.8. Установите его и повторите проверку.";
                ExternalLink = "https://dotnet.microsoft.com/download/dotnet-framework/net48";
            }
        }
    }
}
