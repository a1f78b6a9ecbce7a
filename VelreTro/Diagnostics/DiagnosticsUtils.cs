using Alnolix.Common.Logger;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;

namespace Alnolix.Diagnostics.Lib.Utils
{
    public static class DiagnosticsUtils
    {
        private const string DesktopRuntimeName = "Microsoft.WindowsDesktop.App";

        /// <summary>
        /// Newest installed .NET Desktop Runtime of the given major version for the given
        /// architecture ("x64", "x86", "arm64"), or null when none is installed. Preview builds
        /// (folder names with a suffix) are not counted.
        /// </summary>
        public static Version GetLatestInstalledRuntimeVersion(Log log, string arch, int major)
        {
            try
            {
                var runtimesFolder = Path.Combine(GetDotnetInstallFolder(arch), "shared", DesktopRuntimeName);
                log.Write($"runtimes folder ({arch}): {runtimesFolder}", LogLevels.Debug);
                if (!Directory.Exists(runtimesFolder))
                    return null;

                var latest = Directory.GetDirectories(runtimesFolder)
                    .Select(dir => Version.TryParse(Path.GetFileName(dir), out var v) ? v : null)
                    .Where(v => v != null && v.Major == major)
                    .Max();
                log.Write($"latest installed {DesktopRuntimeName} {major}.x ({arch}): {latest}", LogLevels.Debug);
                return latest;
            }
            catch (Exception ex)
            {
                log.WriteException(ex, "Checking installed runtime version", LogLevels.Debug);
                return null;
            }
        }

        /// <summary>
        /// The install location the .NET installers record for the architecture (kept in the
        /// 32-bit registry view), else the default folder: Program Files (x86) for x86, Program
        /// Files for the others.
        /// </summary>
        private static string GetDotnetInstallFolder(string arch)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var key = baseKey.OpenSubKey($@"SOFTWARE\dotnet\Setup\InstalledVersions\{arch}"))
            {
                if (key?.GetValue("InstallLocation") is string location && Directory.Exists(location))
                    return location;
            }

            var programFiles = Environment.GetFolderPath(arch == "x86" ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles);
            return Path.Combine(programFiles, "dotnet");
        }
    }
}
