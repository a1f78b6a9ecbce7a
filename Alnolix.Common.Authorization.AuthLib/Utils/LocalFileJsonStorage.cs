/*
 * Stores one value of type T as UTF-8 JSON inside the encrypted per-user file managed by
 * LocalFileStorage. Load and Save convert between the object and bytes with the shared serializer
 * settings and hand the bytes to LoadBytes and SaveBytes, optionally tracing both the JSON and the
 * object to the log.
 */
using System;
using System.Text;
using Alnolix.Common.Logger;
using Newtonsoft.Json;

namespace Alnolix.Common.Authorization.AuthLib.Utils
{
    public class LocalFileJsonStorage<T> : LocalFileStorage
    {
        #region init ===================================================================================================

        public LocalFileJsonStorage(Guid storageId, bool notifyWhenDeleted = false, bool writeTraceLogs = false)
            : base(storageId, notifyWhenDeleted, writeTraceLogs)
        { }

        #endregion
        #region public methods ========================================================================================

        /// <summary>
        /// Returns default(T) when checkExists finds no file, or when throwErrors is false and
        /// loading fails; for DateTime that value is DateTime.MinValue.
        /// </summary>
        public T Load(bool checkExists = false, bool throwErrors = true)
        {
            try
            {
                // Passes true so read and decryption errors reach this method's catch, where
                // throwErrors alone decides whether they propagate.
                var bytes = LoadBytes(checkExists, true);
                if (bytes != null)
                {
                    var jsonString = Encoding.UTF8.GetString(bytes);
                    var deserialized = JsonConvert.DeserializeObject<T>(jsonString, Serialization.DefaultSettings);

                    if (_writeTraceLogs)
                    {
                        Log.Instance.Write(
                            $"TRACE storage load {_storageId}, json: {jsonString}", LogLevels.Info);

                        Log.Instance.Write(
                            $"TRACE storage load {_storageId}, obj: {deserialized}", LogLevels.Info);
                    }

                    return deserialized;
                }
            }
            catch (Exception ex)
            {
                // A bare throw keeps the original stack trace; otherwise the error is logged and
                // the method falls through to the default result.
                if (throwErrors)
                {
                    throw;
                }
                Log.Instance.WriteException(ex, $"CAUGHT load local json storage: {_storageId}", LogLevels.Warning);
            }

            return default(T);
        }

        public bool Save(T obj, bool throwErrors = true)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(obj, Serialization.DefaultSettings);
                var bytes = Encoding.UTF8.GetBytes(jsonString);

                if (_writeTraceLogs)
                {
                    Log.Instance.Write(
                        $"TRACE save {_storageId}, obj: {obj}", LogLevels.Info);

                    Log.Instance.Write(
                        $"TRACE save {_storageId}, json: {jsonString}", LogLevels.Info);
                }

                // Returns true on success, because base failures are thrown into the catch below,
                // which returns false only when throwErrors is false.
                return SaveBytes(bytes, true);
            }
            catch (Exception ex)
            {
                if (throwErrors)
                {
                    throw;
                }
                Log.Instance.WriteException(ex, $"CAUGHT save local json storage: {_storageId}", LogLevels.Warning);
            }

            return false;
        }

        #endregion
    }
}
