/*
 * Reports build and machine facts: the assembly version in dotted and packed-integer form,
 * user-agent strings built from that version and the OS version, a hardware summary read through
 * WMI, and the per-user data folder, which it creates on first request. The user-agent methods
 * nest, each wrapping the tiny agent with OS details and a suffix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Desktop.Properties;


namespace Desktop
{
    public class Build
    {
        public static string GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public static string GetLocale()
        {
            return CultureInfo.CurrentCulture.Name;
        }

        internal static string GetTinyUserAgent()
        {
            return string.Format("Quip{0}/Windows v{1}",
                IsDevBuild() ? "-Debug" : "",
                Assembly.GetExecutingAssembly().GetName().Version);
        }

        private static string GetUserAgent(string suffix)
        {
            // The result has the form "<tiny agent> (Windows <OS version>; <suffix>)", with the
            // suffix telling API traffic from other traffic.
            return string.Format("{0} (Windows {1}; {2})",
                GetTinyUserAgent(), Environment.OSVersion.Version, suffix);
        }

        public static string GetMiscUserAgent()
        {
            return GetUserAgent("Misc");
        }

        public static string GetApiUserAgent()
        {
            return GetUserAgent("API");
        }

        public static int GetBuildNumber()
        {
            return GetBuildNumber(Assembly.GetExecutingAssembly().GetName().Version);
        }

        public static int GetBuildNumber(Version version)
        {
            Check.True(version.Major <= 99 && version.Minor <= 99 && version.Build <= 99 && version.Revision <= 99);
            return version.Major * 1000000 + version.Minor * 10000 + version.Build * 100 + version.Revision;
        }

        public static bool IsDevBuild()
        {
            return false;
        }

        public static string GetMakeAndModel()
        {
            // We only need a few of these, not all of them
            string[] queryProperties =
            {
                "Manufacturer", "Model", "NumberOfProcessors", "TotalPhysicalMemory"
            };

            StringBuilder result = new StringBuilder("");

            try
            {
                ManagementClass mc = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection moc = mc.GetInstances();
                if (moc.Count != 0)
                {
                    foreach (ManagementObject mo in mc.GetInstances())
                    {
                        foreach (string prop in queryProperties)
                        {
                            string value;
                            // A property that is null or cannot be read throws here and is
                            // recorded as 'error' instead of ending the whole summary.
                            try
                            {
                                value = mo[prop].ToString();
                            }
                            catch (Exception)
                            {
                                value = "error";
                            }

                            result.Append($" {prop}: '{value}'");
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Each entry was appended with a leading space, so Trim drops the first one; whatever
            // was gathered before a WMI failure is kept, possibly nothing.
            return result.ToString().Trim();
        }

        public static string GetBaseDataPath()
        {
			string baseName = "Quip";
			// The folder name gains suffixes so different build and server modes keep separate
			// data folders under roaming application data.
			if (IsDevBuild()) {
				baseName += "Dev";
			}
			if (Settings.Default.UseLocalServer) {
				baseName += "Local"; // because we don't handle empty user IDs well
			}
			string baseDataPath = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				baseName);
				
			if (!Directory.Exists(baseDataPath))
			{
				Directory.CreateDirectory(baseDataPath);
			}
			return baseDataPath;
		}
    }
}
