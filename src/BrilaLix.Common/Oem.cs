/*
 * Reads IsMessageBoxToBeDisplayed from the BrilaLix key. A missing value or missing key counts as
 * 1, so message boxes show by default.
 */
using Microsoft.Win32;

namespace BrilaLix.Common
{
    public class Oem
    {
        public static readonly Oem Instance = new Oem();

        public bool IsMessageBoxToBeDisplayed
        {
            get { return (int)(Registry.GetValue(RegistryManager.BaseKeyPath, "IsMessageBoxToBeDisplayed", 1) ?? 1) != 0; }
        }
    }
}
