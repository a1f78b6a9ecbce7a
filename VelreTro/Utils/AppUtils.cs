/*
 * Static helpers for the WPF launcher: keyboard modifier checks, opening links and paths through
 * the shell, error logging with an optional dialog, HTTP clients, stream and folder copying, image
 * loading, write-access checks and the per-user invcloud URL protocol. OpenLocation,
 * HasWriteAccess and TryCopyFolderContents catch their own failures and pass them to
 * LogAndShowError, while the registry helpers only write to the log. GetHttpClient and
 * AdjustTimeout read LauncherSettings.Current on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using VelreTro.UI.Dialogs;
using VelreTro.Local;
using System.Windows.Documents;
using Alnolix.Common.Logger;

namespace VelreTro.Utils
{
  public static class AppUtils
  {
    /// <summary>
    /// With exclusive set, the held modifiers must equal key exactly; otherwise any overlap counts,
    /// so Control|Shift matches when only Control is held.
    /// </summary>
    public static bool IsPressed(ModifierKeys key, bool exclusive = false)
    {
      if (exclusive)
      {
        return Keyboard.Modifiers == key;
      }
      else
      {
        return (Keyboard.Modifiers & key) != 0;
      }
    }

    public static void NavigateToHyperlink(
      this Hyperlink link,
      Window parentWindow = null)
    {
      Log.Instance.WriteAction($"Hyperlink click: {link?.NavigateUri}");
      OpenLocation(link?.NavigateUri?.ToString(), parentWindow);
    }

    public static void OpenLocation(
      string location,
      Window parentWindow = null)
    {
      try
      {
        Log.Instance.Write($"Opening location: {location}");
        // UseShellExecute lets the shell open URLs, files and folders with their default handler;
        // any exception is logged and shown in a dialog rather than thrown.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(location) { UseShellExecute = true });
      }
      catch (Exception ex)
      {
        LogAndShowError(ex, $"Open location: {location}", parentWindow);
      }
    }

    public static void LogAndShowError(
      Exception ex,
      string header,
      Window parentWindow = null,
      bool silent = false,
      LogLevels loglevel = LogLevels.Info)
    {
      Log.Instance.WriteException(ex, header, loglevel);

      if (!silent)
      {
        // Invoke marshals to the UI thread, so worker threads can call this, and it blocks the
        // caller until the modal dialog closes.
        Application.Current.Dispatcher.Invoke(() =>
        {
          return new ErrorDialog(header, ex).ShowDialog(parentWindow);
        });
      }
    }

    public static HttpClient GetHttpClient()
    {
      // Each call builds a new client; pooled connections are replaced after ten minutes, and the
      // timeout is 300 seconds, or 3000 with extended timeouts on.
      var httpClient = new HttpClient(new SocketsHttpHandler
      {
        PooledConnectionLifetime = TimeSpan.FromMinutes(10)
      });

      httpClient.Timeout = TimeSpan.FromSeconds(AdjustTimeout(300));
      return httpClient;
    }

    public static double AdjustTimeout(double value, double factor = 10)
    {
      if (LauncherSettings.Current.ExtendConnectionTimeouts)
      {
        return value * factor;
      }

      return value;
    }

    public static async Task CopyStreamWithProgress(
      Stream source,
      Stream target,
      Action<long, long> progressCallback = null,
      long bufferSize = 0x20000,
      CancellationToken cancelToken = default)
    {
      byte[] buffer = new byte[bufferSize];
      long totalBytesCopied = 0;

      while (true)
      {
        int bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancelToken);

        if (bytesRead == 0)
        {
          break;
        }

        await target.WriteAsync(buffer, 0, bytesRead, cancelToken);

        totalBytesCopied += bytesRead;
        // The arguments are this chunk's size and the running total: with the 128 KiB default
        // buffer, two full reads report 131072 and then 262144.
        progressCallback?.Invoke(bytesRead, totalBytesCopied);

        // This stops the loop between chunks once cancellation is requested, in addition to the
        // token passed to each read and write.
        cancelToken.ThrowIfCancellationRequested();
      }
    }
    public static BitmapSource LoadIconFromResource(Uri resourceUri)
    {
      using Stream s = Application.GetResourceStream(resourceUri).Stream;
      return LoadIconFromStream(s);
    }

    public static BitmapSource LoadIconFromStream(Stream stream)
    {
      BitmapImage result = new();

      result.BeginInit();
      result.StreamSource = stream;
      // OnLoad decodes the whole image at EndInit, which is what lets LoadIconFromResource dispose
      // the stream right after this returns.
      result.CacheOption = BitmapCacheOption.OnLoad;
      result.EndInit();

      return result;
    }

    public static void ForceUpdateUI()
    {
      // Invoking an empty action at ContextIdle priority blocks until queued higher-priority work
      // such as layout and rendering is done, which lets the UI repaint.
      Application.Current.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    public static bool HasWriteAccess(string folder)
    {
      try
      {
        if (String.IsNullOrWhiteSpace(folder))
        {
          throw new Exception("folder not specified");
        }

        string path = Path.GetFullPath(folder);

        // A missing folder is created as a side effect of the check.
        if (!Directory.Exists(path))
        {
          Directory.CreateDirectory(path);
        }

        // The randomly named test file is removed on close; any failure, including a blank folder
        // name, returns false and logs a warning without a dialog.
        using (FileStream fs = File.Create(Path.Combine(path, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose)) { }

        return true;
      }
      catch (Exception e)
      {
        AppUtils.LogAndShowError(e, "check write access: " + folder, null, true, LogLevels.Warning);
        return false;
      }
    }

    public static async Task<bool> TryCopyFolderContents(this string source, string target)
    {
      try
      {
        DirectoryInfo sourceDir = new(source);
        DirectoryInfo targetDir = new(target);

        // The copy runs on the thread pool and overwrites existing files; after a failure, any
        // files already copied stay in place.
        await Task.Run(() => CopyFolderContents(sourceDir, targetDir));

        return true;
      }
      catch (Exception e)
      {
        AppUtils.LogAndShowError(e, "copy folder contents: source:" + source + ", target:" + target, null, true);
        return false;
      }
    }

    private static void CopyFolderContents(DirectoryInfo source, DirectoryInfo target)
    {
      _ = Directory.CreateDirectory(target.FullName);

      foreach (FileInfo fi in source.GetFiles())
      {
        _ = fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
      }

      foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
      {
        // A target made directly inside the source is not copied into itself.
        if (string.Equals(diSourceSubDir.FullName, target.FullName, StringComparison.OrdinalIgnoreCase)) continue;
        DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
        CopyFolderContents(diSourceSubDir, nextTargetSubDir);
      }
    }

    public static Version GetMajorMinorVersion(Version v)
    {
      return new(v.Major, v.Minor);
    }

    public static bool IsInvCloudProtocolRegistered()
    {
      try
      {
        using var software = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE");
        using var classes = software?.OpenSubKey("Classes");
        // A missing key anywhere along HKCU\SOFTWARE\Classes\invcloud yields null and so false,
        // without throwing.
        using var invcloud = classes?.OpenSubKey("invcloud");
        return invcloud != null;
      }
      catch (Exception ex)
      {
        Log.Instance.WriteException(ex, "Checking invcloud protocol handler");

        return false;
      }
    }

    public static bool TryRegisterInvCloudProtocolHandler()
    {
      try
      {
        using Microsoft.Win32.RegistryKey currentUser = Microsoft.Win32.Registry.CurrentUser;
        using Microsoft.Win32.RegistryKey software = currentUser.OpenSubKey("SOFTWARE", true);
        using Microsoft.Win32.RegistryKey classes = software.OpenSubKey("Classes", true);
        using Microsoft.Win32.RegistryKey invcloud = classes.CreateSubKey("invcloud");

        invcloud.SetValue("", "URL:invcloud protocol");
        // The empty URL Protocol value marks the key as a URL scheme; CreateSubKey opens existing
        // keys, so registering again overwrites these values.
        invcloud.SetValue("URL Protocol", "");

        using Microsoft.Win32.RegistryKey shell = invcloud.CreateSubKey("shell");
        using Microsoft.Win32.RegistryKey open = shell.CreateSubKey("open");
        using Microsoft.Win32.RegistryKey command = open.CreateSubKey("command");

        // The command runs this executable with the whole URL as one quoted argument.
        command.SetValue("", "\"" + System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName + "\" \"%1\"");

        return true;
      }
      catch (Exception ex)
      {
        Log.Instance.WriteException(ex, "Registering invcloud protocol handler");

        return false;
      }
    }
  }
}
