/*
 * Detects which .NET Framework versions are present by probing the local machine registry.
 * IsDotNetInstalled maps an enum value to a policy subkey name and asks ReadLocalMachineRegistry
 * whether that key exists, with special handling for 4.5, found from a release number, and for
 * 4.0, which also counts as present when 4.5 is. GetDotNetDescription supplies display text for
 * the same enum values.
 */
using System;
using BRAROZO.Updates.Client;
using System.Security.Principal;
using System.Windows.Forms;
using System.Xml.Schema;
using System.Management;
using System.Net.NetworkInformation;

namespace BRAROZO.Updates.Client
{
    public class DotNetFunctions
    {
        /// <summary>
        /// The numbers are ordinal positions, not version numbers; DotNet_3_5 is 4, so numeric
        /// comparison only orders the versions.
        /// </summary>
        public enum DotNetVersion
        {
            NoDotNet = 0,
            DotNet_1_1 = 1,
            DotNet_2_0 = 2,
            DotNet_3_0 = 3,
            DotNet_3_5 = 4,
            DotNet_4_0 = 5,
            DotNet_4_5 = 6
        }

        public static string GetDotNetDescription(DotNetVersion dotNetVersion)
        {
            string retval = null;

            switch (dotNetVersion)
            {
                case DotNetVersion.DotNet_1_1: { retval = ".NET 1.1"; break; }
                case DotNetVersion.DotNet_2_0: { retval = ".NET 2.0"; break; }
                case DotNetVersion.DotNet_3_0: { retval = ".NET 3.0"; break; }
                case DotNetVersion.DotNet_3_5: { retval = ".NET 3.5"; break; }
                case DotNetVersion.DotNet_4_0: { retval = ".NET 4.0"; break; }
                case DotNetVersion.DotNet_4_5: { retval = ".NET 4.5"; break; }
                // NoDotNet and values outside the enum show as ".NET ?.?".
                default: { retval = ".NET ?.?"; break; }
            }

            return retval;
        }

        public static bool IsDotNetInstalled(DotNetVersion dotNetVersion)
        {
            bool bRetVal = false;
            string strTemp = null;

            try
            {
                switch (dotNetVersion)
                {
                    case DotNetVersion.DotNet_1_1: { strTemp = "v1.1"; break; }
                    case DotNetVersion.DotNet_2_0: { strTemp = "v2.0"; break; }
                    case DotNetVersion.DotNet_3_0: { strTemp = "v3.0"; break; }
                    case DotNetVersion.DotNet_3_5: { strTemp = "v3.5"; break; }
                    case DotNetVersion.DotNet_4_0: { strTemp = "v4.0"; break; }
                    case DotNetVersion.DotNet_4_5: { strTemp = "v4.5"; break; }
                    default: { strTemp = "v0.0"; break; }
                }

                // For example DotNet_3_5 probes the Policy\v3.5 subkey, and only whether that key
                // exists decides the answer.
                bRetVal = ReadLocalMachineRegistry(@"SOFTWARE\Microsoft\.NETFramework\Policy\" + strTemp);
                // 4.5 updates 4.0 in place and adds no policy key; it sets Release, 378389 or more
                if (dotNetVersion == DotNetVersion.DotNet_4_5)
                {
                    // GetValue gives the default 0 when the value is missing and null when the key
                    // is missing; both convert to 0 and give false, and this result replaces the
                    // policy key result for 4.5.
                    bRetVal = 378389 <= Convert.ToInt32(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", 0));
                }
                if (bRetVal == false && dotNetVersion == DotNetVersion.DotNet_4_0)
                {
                    // The recursion stops after one step because the 4.5 call never reaches this
                    // branch.
                    bRetVal = IsDotNetInstalled(DotNetVersion.DotNet_4_5);
                }
            }
            catch (Exception)
            {
                // Any registry or conversion error reports the version as absent.
                bRetVal = false;
            }

            return bRetVal;
        }

        public static bool ReadLocalMachineRegistry(string strSection)
        {
            bool bRetVal = false;
            Microsoft.Win32.RegistryKey objRegKey = null;

            try
            {
                // Opened read-only; a null key means the section does not exist, and exceptions
                // such as denied access also give false.
                objRegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strSection, false);
                if (objRegKey != null)
                {
                    bRetVal = true;
                    // The key is closed at once since only its existence matters.
                    objRegKey.Close();
                }

            }
            catch (Exception)
            {
                // don't log
            }
            finally
            {
                objRegKey = null;
            }

            return bRetVal;
        }

    }
}
