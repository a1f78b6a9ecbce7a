using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Alnolix.Common.Authorization.AuthLib.Utils
{
    internal static class Serialization
    {
        #region fields #################################################################################################

        /// <summary>
        /// Set versions to be serialized as a string instead of an object
        /// </summary>
        public static JsonSerializerSettings DefaultSettings = new JsonSerializerSettings
        {
            Converters = new List<JsonConverter>
            {
                new VersionConverter()
            }
        };

        #endregion
    }
}
