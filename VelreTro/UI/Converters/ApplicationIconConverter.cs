/*
 * Turns an application's file path into an icon image for WPF binding, reading the icon from the
 * file's bytes. Any failure is logged without a popup, and the bundled default image is returned
 * instead; if that also fails, the result is null. The conversion only works in one direction.
 */
using System;
using System.Windows.Data;
using VelreTro.Utils;
using System.IO;

namespace VelreTro.UI.Converters
{
	public class ApplicationIconConverter: IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// note: value is the application path

			try
			{
				string path = value as string;
				if (path != null && File.Exists(path))
				{
					// The stream is closed as soon as LoadIconFromStream returns, so the loader
					// must finish reading before then.
					using (var fs = File.OpenRead(path))
					{
						return AppUtils.LoadIconFromStream(fs);
					}
				}
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "app icon conversion", silent: true);
			}

			try
			{
				return AppUtils.LoadIconFromResource(new Uri("pack://application:,,,/Images/app_icon_default.png"));
			}
			catch (Exception ex)
			{
				AppUtils.LogAndShowError(ex, "default app icon conversion", silent: true);
			}

			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
