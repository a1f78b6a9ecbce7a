/*
 * Detects a system clock that was moved or drifted and reacts by purging the offline applications
 * cache. Initialize must run first: it builds the one-shot timer and the encrypted time storage,
 * checks the stored timestamp against now, then starts the timer. Each tick compares local time
 * with NTP, or with a stopwatch when NTP fails, saves the current time and schedules the next
 * tick; suspend stops ticking and resume rechecks storage after a delay. CheckApiTime applies the
 * same limit to a server time.
 */
using GuerrillaNtp;
using Alnolix.Authorization.AuthLib.Debugging;
using Alnolix.Authorization.AuthLib.Utils;
using Alnolix.Authorization.Logger;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Alnolix.Authorization.AuthLib
{
	class TimeChecker : IDisposable
	{
		public static TimeChecker Instance = new TimeChecker();

		/// <summary>
		/// Tick interval bounds in seconds; Random.Next excludes the maximum, so ticks fall 30–149
		/// s apart.
		/// </summary>
		private readonly int _minCheckInterval = 30;
		private readonly int _maxCheckInterval = 150;
		private readonly TimeSpan _maxExternalTimeOffset = TimeSpan.FromMinutes(60);
		private readonly TimeSpan _maxStopwatchOffset = TimeSpan.FromMinutes(2);

		private NtpClient _ntpClient;

		private Random _rand;
		private Timer _timer;
		private Stopwatch _stopwatch;
		private DateTime _startTime;
		private LocalFileJsonStorage<DateTime> _localStorage;

		/// <summary>
		/// Set on suspend so a tick that still fires returns without rescheduling; only resume
		/// clears it and restarts the timer.
		/// </summary>
		bool _isSuspended;

		public void Initialize()
		{
			_rand = new Random();

			_timer = new Timer(OnTimerTick);
			_stopwatch = new Stopwatch();

			_localStorage = new LocalFileJsonStorage<DateTime>(new Guid("1DDB3B1A-44B7-4510-863E-BB1C7F0603DA"));

			SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

			this.CheckStoredTime();
			this.StartTimer();
		}

		public void Dispose()
		{
			_timer?.Dispose();
			_timer = null;

			SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
		}

		private void OnInvalidTimeDetected(string logMsg)
		{
			Log.Instance.Write("TC:INVALID, " + logMsg, LogLevels.Info);

			OfflineApplicationsCache.Purge(false);
		}

		private void StartTimer()
		{
			if (_timer == null)
				return;

			var nextCheckIn = _rand.Next(_minCheckInterval, _maxCheckInterval);

			if (FileSynchronizedSettings<AuthLibDebugSettings>.Current.LogTCTraces)
				Log.Instance.Write($"TC:START, interval: {nextCheckIn}", LogLevels.Trace);

			// A zero period makes the timer fire once; each tick reschedules itself through this
			// method.
			_timer.Change(nextCheckIn * 1000, 0);

			// Wall-clock start and stopwatch restart form the baseline that the next tick
			// compares.
			_startTime = DateTime.Now;
			_stopwatch.Restart();
		}

		private void StopTimer()
		{
			_timer?.Change(Timeout.Infinite, 0);
		}

		private async void OnTimerTick(object state)
		{
			if (_isSuspended)
				return;

			var stopwatchElapsed = _stopwatch.Elapsed;
			var timeElapsed = DateTime.Now - _startTime;
			// Stopwatch time is unaffected by clock changes, so a gap shows the clock was moved.
			// Example: clock set back 10 minutes during a 60 s wait gives dt ≈ -9 min, sw = 60 s,
			// offset ≈ 10 min, above the 2-minute limit.
			var stopwatchOffset = stopwatchElapsed - timeElapsed;

			if (FileSynchronizedSettings<AuthLibDebugSettings>.Current.LogTCTraces)
				Log.Instance.Write($"TC:CHECK, dt: {timeElapsed}, sw: {stopwatchElapsed}, offset: {stopwatchOffset}", LogLevels.Trace);

			try
			{
				var ntpOffset = await GetNtpOffset();

				if (FileSynchronizedSettings<AuthLibDebugSettings>.Current.LogTCTraces)
					Log.Instance.Write($"TC:NTP, offset: {ntpOffset}", LogLevels.Trace);

				if (ntpOffset.Duration() > _maxExternalTimeOffset)
					OnInvalidTimeDetected($"ntp offset: {ntpOffset}");
			}
			catch (Exception ex)
			{
				Log.Instance.WriteException(ex, "TC:NTP", LogLevels.Debug);

				// The stopwatch check is used only as the fallback when NTP fails.
				if (stopwatchOffset.Duration() > _maxStopwatchOffset)
					OnInvalidTimeDetected($"sw offset: {stopwatchOffset}");
			}
			finally
			{
				// Runs after every outcome, so the stored timestamp advances and the timer keeps
				// going.
				this.TryWriteToStorage();
				this.StartTimer();
			}
		}

		private async Task<TimeSpan> GetNtpOffset()
		{
			// Throws when the time or full-offline debug switch is set, which leads the tick into
			// the stopwatch fallback.
			FileSynchronizedSettings<AuthLibDebugSettings>.Current.ThrowIfForceOffline(nameof(AuthLibDebugSettings.ForceTimeOffline));

			if (_ntpClient == null)
			{
				var hosts = await Dns.GetHostAddressesAsync("time.google.com");

				if (hosts.Length > 0)
					_ntpClient = new NtpClient(hosts[0]);
				else
					throw new Exception($"Can't resolve time.google.com");
			}

			try
			{
				var response = await _ntpClient.QueryAsync();

				return response.CorrectionOffset;
			}
			catch
			{
				// Dropping the client makes the next call resolve the host again.
				_ntpClient = null;
				throw;
			}
		}

		private void CheckStoredTime()
		{
			if (!_localStorage.Exists())
			{
				this.OnInvalidTimeDetected($"str missing");
				return;
			}

			try
			{
				var storedTime = _localStorage.Load(false);

				if (FileSynchronizedSettings<AuthLibDebugSettings>.Current.LogTCTraces)
					Log.Instance.Write($"TC:STR_CHECK, value: {storedTime}", LogLevels.Trace);

				// The stored time is the last tick's clock reading, so a value not strictly
				// earlier than now means the clock went back.
				if (storedTime >= DateTime.Now)
				{
					this.OnInvalidTimeDetected($"str check invalid");
					return;
				}
			}
			catch (Exception ex)
			{
				Log.Instance.WriteException(ex, "TC:STR_CHECK", LogLevels.Debug);

				this.OnInvalidTimeDetected($"str check error");
				return;
			}
		}

		private bool TryWriteToStorage()
		{
			try
			{
				var now = DateTime.Now;

				if (FileSynchronizedSettings<AuthLibDebugSettings>.Current.LogTCTraces)
					Log.Instance.Write($"TC:STR_SAVE, value: {now}", LogLevels.Trace);

				_localStorage.Save(now);

				return true;
			}
			catch (Exception ex)
			{
				Log.Instance.WriteException(ex, "TC:STR_SAVE", LogLevels.Debug);

				return false;
			}
		}

		private async void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
		{
			if (e.Mode == PowerModes.Suspend)
			{
				_isSuspended = true;

				if (FileSynchronizedSettings<AuthLibDebugSettings>.Current.LogTCTraces)
					Log.Instance.Write($"TC:POWER: suspend", LogLevels.Trace);

				this.StopTimer();
			}
			else if (e.Mode == PowerModes.Resume)
			{
				// Waits 180–299 s in total, longer than any normal interval.
				var nextCheckIn = _maxCheckInterval + _rand.Next(_minCheckInterval, _maxCheckInterval); // wait for connectivity

				if (FileSynchronizedSettings<AuthLibDebugSettings>.Current.LogTCTraces)
					Log.Instance.Write($"TC:POWER: resume, wait: {nextCheckIn}", LogLevels.Trace);

				await Task.Delay(TimeSpan.FromSeconds(nextCheckIn));

				this.CheckStoredTime();

				_isSuspended = false;
				this.StartTimer();
			}
		}

		public bool CheckApiTime(DateTime apiUtcTime)
		{
			// Example: API 12:00 UTC and local 13:30 UTC give 90 minutes, beyond 60, so the cache
			// is purged and false returned.
			var offset = (apiUtcTime - DateTime.UtcNow).Duration();

			if (offset.Duration() > _maxExternalTimeOffset)
			{
				this.OnInvalidTimeDetected($"api offset: {offset}");
				return false;
			}

			return true;
		}
	}
}
