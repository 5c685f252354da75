/*
 * Converts DotNetVersion values to display names and checks whether a framework version is
 * installed by testing whether its key under SOFTWARE\Microsoft\.NETFramework\Policy in
 * HKEY_LOCAL_MACHINE can be opened. IsDotNetInstalled turns the enum into a key name such as
 * "v3.5" and calls ReadLocalMachineRegistry, which reports only whether the key exists, never its
 * contents. 4.5 has no policy key of its own: it is read from the Release value of the v4 Full
 * setup key.
 */
using Microsoft.Win32;

namespace BRAROZO.Updates.Client
{
	public class DotNetFunctions
	{
		/// <summary>
		/// NoDotNet has no case of its own in either switch, so it falls to the defaults: ".NET
		/// ?.?" as a name and "v0.0" as the key probed.
		/// </summary>
		public enum DotNetVersion
		{
			NoDotNet,
			DotNet_1_1,
			DotNet_2_0,
			DotNet_3_0,
			DotNet_3_5,
			DotNet_4_0,
			DotNet_4_5
		}

		/// <summary>
		/// Returns the given .NET version in human readable format
		/// </summary>
		public static string GetDotNetDescription(DotNetVersion dotNetVersion)
		{
			string description = null;
			switch (dotNetVersion)
			{
				case DotNetVersion.DotNet_1_1:
				description = ".NET 1.1";
					break;
				case DotNetVersion.DotNet_2_0:
				description = ".NET 2.0";
					break;
				case DotNetVersion.DotNet_3_0:
				description = ".NET 3.0";
					break;
				case DotNetVersion.DotNet_3_5:
				description = ".NET 3.5";
					break;
				case DotNetVersion.DotNet_4_0:
					description = ".NET 4.0";
					break;
				case DotNetVersion.DotNet_4_5:
					description = ".NET 4.5";
					break;
				default:
				description = ".NET ?.?";
					break;
			}
			
			return description;
		}
		
		/// <summary>
		/// Checks the currently installed .NET version and returns
		/// true if the required one if installed and false if not
		/// </summary>
		public static bool IsDotNetInstalled(DotNetVersion dotNetVersion)
		{
			
			bool isInstalled = false;
			string versionToTest = null;
			
			try
			{
				switch (dotNetVersion)
				{
					case DotNetVersion.DotNet_1_1:
					versionToTest = "v1.1";
						break;
					case DotNetVersion.DotNet_2_0:
					versionToTest = "v2.0";
						break;
					case DotNetVersion.DotNet_3_0:
					versionToTest = "v3.0";
						break;
					case DotNetVersion.DotNet_3_5:
					versionToTest = "v3.5";
						break;
					case DotNetVersion.DotNet_4_0:
						versionToTest = "v4.0";
						break;
					case DotNetVersion.DotNet_4_5:
						versionToTest = "v4.5";
						break;
					default:
					versionToTest = "v0.0";
						break;
				}
				
				// Example: DotNet_3_5 opens SOFTWARE\Microsoft\.NETFramework\Policy\v3.5, and any
				// exception on the way is turned into false by the catch below.
				isInstalled = ReadLocalMachineRegistry(@"SOFTWARE\Microsoft\.NETFramework\Policy\" + versionToTest);
				// 4.5 updates 4.0 in place and adds no policy key; it sets Release, 378389 or more
				if (dotNetVersion == DotNetVersion.DotNet_4_5)
				{
					isInstalled = 378389 <= System.Convert.ToInt32(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", 0));
				}
				// if 4.0 is not found, 4.5, which is an update to 4.0, also counts
				if (!isInstalled && dotNetVersion == DotNetVersion.DotNet_4_0)
				{
					// The recursion is one level deep, because the DotNet_4_5 call cannot enter
					// this branch again.
					isInstalled = IsDotNetInstalled(DotNetVersion.DotNet_4_5);
				}
			}
			catch (System.Exception)
			{
				isInstalled = false;	
			}
			
			return isInstalled;
			
		}
		
		public static bool ReadLocalMachineRegistry(string strSection)
		{
			
			bool value = false;
			Microsoft.Win32.RegistryKey key = null;

			try
			{
				// The key is opened read-only; a missing key gives null and so false, and errors
				// such as denied access are swallowed and also give false.
				key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strSection, false);
				
				if ((key != null))
				{
					value = true;
					key.Close();
				}
			}
			catch (System.Exception)
			{
			}
			finally
			{
				key = null;
			}
			
			return value;
		}
	}
}
