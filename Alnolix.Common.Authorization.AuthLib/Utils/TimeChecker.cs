/*
 * Detects a wrong or altered system clock and purges the offline applications cache when it finds
 * one. Initialize first checks that the time last saved in encrypted local storage is earlier than
 * now, then starts a one-shot timer that re-arms itself after each tick. Each tick compares the
 * clock with an NTP server, or, if that query fails, compares wall-clock time with a Stopwatch. It
 * then saves the current time for the next stored-time check. Suspend stops the timer, and resume
 * waits, rechecks the stored time and restarts it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Alnolix.Common.Authorization.AuthLib.Debugging;
using Alnolix.Common.Logger;
using GuerrillaNtp;
using System.Security.Cryptography;
using System.Net;
using Microsoft.Win32;
using System.Diagnostics;

namespace Alnolix.Common.Authorization.AuthLib.Utils
{
    internal class TimeChecker : IDisposable
    {
        #region private vars ===========================================================================================

        /// <summary>
        /// Bounds passed to Random.Next, whose upper bound is exclusive, so each wait falls between
        /// 30 and 149 seconds.
        /// </summary>
        private readonly int _minCheckInterval = 30; // in seconds
        private readonly int _maxCheckInterval = 150; // in seconds

        /// <summary>
        /// Allowed drift from NTP or API time in either direction, since offsets are compared
        /// through Duration().
        /// </summary>
        private readonly TimeSpan _maxExternalTimeOffset = TimeSpan.FromMinutes(60);
        /// <summary>
        /// Allowed gap between Stopwatch elapsed time and wall-clock elapsed time across one
        /// interval; the Stopwatch is not affected by changes to the system clock.
        /// </summary>
        private readonly TimeSpan _maxStopwatchOffset = TimeSpan.FromMinutes(2);

        private NtpClient _ntpClient;
        private Random _rand;
        private Timer _timer;
        private Stopwatch _stopwatch;
        private DateTime _startTime;
        private LocalFileJsonStorage<DateTime> _localStorage;
        /// <summary>
        /// While set, a tick returns before re-arming, so only the resume handler restarts the
        /// timer.
        /// </summary>
        private bool _isSuspended;

        #endregion
        #region singleton ==============================================================================================

        public static TimeChecker Instance = new TimeChecker();

        #endregion
        #region init ===================================================================================================

        /// <summary>
        /// Storage and timer must exist before CheckStoredTime and StartTimer run, since both
        /// depend on them.
        /// </summary>
        public void Initialize()
        {
            _rand = new Random();
            _timer = new Timer(OnTimerTick);
            _stopwatch = new Stopwatch();

            _localStorage = new LocalFileJsonStorage<DateTime>(
                new System.Guid("1DDB3B1A-44B7-4510-863E-BB1C7F0603DA"),
                false,
                false);

            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

            CheckStoredTime();
            StartTimer();
        }

        /// <summary>
        /// Nulling the timer makes StartTimer a no-op, so a tick that is already running cannot
        /// re-arm a disposed timer.
        /// </summary>
        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;

            SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
        }

        #endregion
        #region private methods ========================================================================================

        private void OnInvalidTimeDetected(string logMsg)
        {
            Log.Instance.Write("TC:INVALID, "+ logMsg, LogLevels.Error);

            OfflineApplicationsCache.Purge(false);
        }

        private void StartTimer()
        {
            if (_timer == null)
            {
                return;
            }

            var waitSecs = _rand.Next(_minCheckInterval, _maxCheckInterval);
            if (FileSynchronizedSettings<AuthLibDebugSettings>.Current.LogTCTraces)
            {
                Log.Instance.Write($"TC:START, interval: {waitSecs}", LogLevels.Debug);
            }

            // Period 0 makes the timer fire once; the next tick is scheduled by the finally block
            // in OnTimerTick calling StartTimer again.
            _timer.Change(waitSecs * 1000, 0); // set wait time to 30-150 seconds

            // The start time and the stopwatch are reset together so that, at the next tick, both
            // measure the same interval.
            _startTime = DateTime.Now;
            _stopwatch.Restart();
        }

        private void StopTimer()
        {
            // A due time of -1 (Timeout.Infinite) disables the timer until Change is called again.
            _timer?.Change(-1, 0); // stop timer
        }

        /// <summary>
        /// async void has no caller to observe exceptions, so the outer catch logs anything that
        /// escapes.
        /// </summary>
        private async void OnTimerTick(object state)
        {
            try
            {
                if (_isSuspended)
                {
                    return;
                }

                var stopwatchTime = _stopwatch.Elapsed;
                var dateTime = DateTime.Now - _startTime;
                // Example: the clock is set back 10 minutes during a 100 s wait, so dateTime is
                // -500 s and the offset is 600 s, which is over the 2-minute limit.
                var stopwatchOffset = stopwatchTime - dateTime;
                if (FileSynchronizedSettings<AuthLibDebugSettings>.Current.LogTCTraces)
                {
                    Log.Instance.Write($"TC:CHECK, dt: {dateTime}, sw: {stopwatchTime}, offset: {stopwatchOffset}", LogLevels.Debug);
                }

                try
                {
                    
                    var ntpOffset = await GetNtpOffset();

                    if (FileSynchronizedSettings<AuthLibDebugSettings>.Current.LogTCTraces)
                    {
                        Log.Instance.Write($"TC:NTP, offset: {ntpOffset}", LogLevels.Debug);
                    }

                    // Example: a correction offset of 90 minutes exceeds the 60-minute limit and
                    // triggers the purge.
                    if (ntpOffset.Duration() > _maxExternalTimeOffset)
                    {
                        OnInvalidTimeDetected($"ntp offset: {ntpOffset}");
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.WriteException(ex, "TC:NTP", LogLevels.Info);

                    // The stopwatch comparison is used only when the NTP query or DNS lookup
                    // fails.
                    if (stopwatchOffset.Duration() > _maxStopwatchOffset)
                    {
                        OnInvalidTimeDetected($"sw offset: {stopwatchOffset}");
                    }
                }
                finally
                {
                    // Runs whatever the NTP outcome, so the current time is always saved and the
                    // timer always re-armed after a completed check.
                    TryWriteToStorage();

                    StartTimer();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteException(ex, "TC:NTP", LogLevels.Info);
            }
        }

        private async Task<TimeSpan> GetNtpOffset()
        {
            // for testing only
            FileSynchronizedSettings<AuthLibDebugSettings>.Current.ThrowIfForceOffline("ForceTimeOffline");

            if (_ntpClient == null)
            {
                // Resolved only when no client is cached, and the first address returned is used.
                var ipAddresses = await Dns.GetHostAddressesAsync("time.google.com");
                if (ipAddresses.Length > 0)
                {
                    _ntpClient = new NtpClient(ipAddresses[0]);
                }
                else
                {
                    throw new Exception("Can't resolve time.google.com");
                }
            }

            try
            {
                var ntp = await _ntpClient.QueryAsync();
                return ntp.CorrectionOffset;
            }
            catch
            {
                // Clearing the client forces a fresh DNS lookup on the next tick.
                _ntpClient = null; // reset if request fails for some reason
                throw;
            }
        }

        private void CheckStoredTime()
        {
            // A missing file counts as invalid, so a machine with no saved time purges the cache
            // on Initialize.
            if (!_localStorage.Exists())
            {
                OnInvalidTimeDetected("str missing");
                return;
            }

            try
            {
                // Load throws on read, decryption or JSON errors, and the catch treats any of them
                // as an invalid time.
                var storedTime = _localStorage.Load();
                if (FileSynchronizedSettings<AuthLibDebugSettings>.Current.LogTCTraces)
                {
                    Log.Instance.Write($"TC:STR_CHECK, value: {storedTime}", LogLevels.Debug);
                }
                // A saved time at or after now means the clock moved backwards since the last
                // save; for example, saved 12:05 with the clock now reading 12:00.
                if (storedTime >= DateTime.Now)
                {
                    OnInvalidTimeDetected($"str check invalid");
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteException(ex, "TC:STR_CHECK", LogLevels.Info);
                OnInvalidTimeDetected($"str check error");
            }
        }

        private bool TryWriteToStorage()
        {
            try
            {
                var dateTime = DateTime.Now;
                if (FileSynchronizedSettings<AuthLibDebugSettings>.Current.LogTCTraces)
                {
                    Log.Instance.Write($"TC:STR_SAVE, value: {dateTime}", LogLevels.Debug);
                }
                _localStorage.Save(dateTime);
                return true;
            }
            catch (Exception ex)
            {
                Log.Instance.WriteException(ex, "TC:STR_SAVE", LogLevels.Info);
                return false;
            }
        }

        private async void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            try
            {
                if (e.Mode == PowerModes.Suspend) // computer going to sleep/hibernating or otherwise suspending operation
                {
                    _isSuspended = true;

                    if (FileSynchronizedSettings<AuthLibDebugSettings>.Current.LogTCTraces)
                    {
                        Log.Instance.Write($"TC:POWER: suspend", LogLevels.Debug);
                    }

                    StopTimer();
                }
                else if (e.Mode == PowerModes.Resume) // computer waking up/resuming after a sleep/hibernation/suspension
                {
                    // Adds 150 to a 30–149 second random value, giving a wait of 180 to 299
                    // seconds.
                    var sleepTimeSec = _maxCheckInterval + _rand.Next(_minCheckInterval, _maxCheckInterval);

                    if (FileSynchronizedSettings<AuthLibDebugSettings>.Current.LogTCTraces)
                    {
                        Log.Instance.Write($"TC:POWER: resume, wait: {sleepTimeSec}", LogLevels.Debug);
                    }

                    // _isSuspended stays true during the wait, so no tick runs a check until the
                    // stored time has been rechecked.
                    await Task.Delay(TimeSpan.FromSeconds(sleepTimeSec));

                    CheckStoredTime();

                    _isSuspended = false;

                    StartTimer();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteException(ex, $"TC:POWER: {e?.Mode}", LogLevels.Error);
            }
        }

        public bool CheckApiTime(DateTime apiUtcTime)
        {
            // Example: the API reports 10:00 UTC while local UTC is 11:30, a 90-minute offset, so
            // the cache is purged and false is returned.
            var offset = (apiUtcTime - DateTime.UtcNow).Duration();
            if (offset.Duration() > _maxExternalTimeOffset)
            {
                OnInvalidTimeDetected($"api offset: {offset}");
                return false;
            }
            return true;
        }

        #endregion
    }
}
