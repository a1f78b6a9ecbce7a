/*
 * Builds the list of update channels offered for selection: Normal and TechnicalSupport every
 * time, plus Beta only when the bound value is the boolean true. Null, false or any non-bool value
 * gives just the first two, and each call returns a new list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using Alnolix.Updates.UpdatesLib;


namespace VelreTro.UI.Converters
{
    public class UpdateChannelsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            List<UpdateChannels> result = new List<UpdateChannels>()
            {
                UpdateChannels.Normal,
                UpdateChannels.TechnicalSupport
            };

            bool include = value is bool b && b;
            if (include)
            {
                result.Add(UpdateChannels.Beta);
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
