/*
 * Shows a window modally, owned by and centered over the given owner window.
 */
using System.Windows;

namespace VelreTro.Utils
{
  public static class ExtensionMethods
  {
    public static bool? ShowDialog(this Window dialog, Window owner)
    {
      dialog.Owner = owner;
      dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
      return dialog.ShowDialog();
    }
  }
}
