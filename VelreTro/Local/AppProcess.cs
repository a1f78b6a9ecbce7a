/*
 * Holds the ID, app identity and optional executable path of a launched app's process, and checks
 * whether it still runs by looking the process up by ID.
 */
using Alnolix.Common.Authorization.UserApplicationsApiModel;
using Alnolix.Common.Logger;
using VelreTro.Utils;
using System;
using System.Diagnostics;

namespace VelreTro.Local
{
    public class AppProcess
    {
        public required int ProcessID { get; init; }
        public required Guid AppId { get; init; }
        public required string AppName { get; init; }
        public string? ExePath { get; init; }

        public bool IsRunning()
        {
            try
            {
                // GetProcessById throws when no process has this ID, so a process that has gone
                // lands in the catch and gives false, logged silently at fine level.
                using var process = Process.GetProcessById(ProcessID);
                if (process != null && !process.HasExited)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                AppUtils.LogAndShowError(ex, $"check app process: {ProcessID}", null, silent: true, LogLevels.Fine);
            }

            return false;
        }
    }
}
