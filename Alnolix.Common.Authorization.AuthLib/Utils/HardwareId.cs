/*
 * Supplies an identifier for this machine and Windows user, preferring a random fixed ID kept in
 * encrypted local storage over one derived from system data. DefaultId hashes the machine name and
 * Windows user name with MD5, encodes the digest as base64url and caches the result for the
 * process. FixedId rereads the stored bytes only when the file's write time has moved past the
 * last one seen. Until Initialize creates the storage, FixedId is null and Current uses DefaultId.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Alnolix.Common.Logger;
using System.Security.Cryptography;
using DeviceId;
using DeviceId.Formatters;
using DeviceId.Encoders;
using DeviceId.Components;

namespace Alnolix.Common.Authorization.AuthLib.Utils
{
    public static partial class HardwareId
    {
        #region fixed id ===============================================================================================

        private static string _defaultId;
        private static string _fixedId;
        private static LocalFileStorage _localStorage;

        /// <summary>
        /// Falls back to DefaultId when storage is not initialised, the file is missing, or loading
        /// fails.
        /// </summary>
        public static string Current => FixedId ?? DefaultId;

        public static string DefaultId
        {
            get
            {
                if (_defaultId == null)
                {
                    _defaultId = GetBuilder()
                        .UseFormatter(new HashDeviceIdFormatter(() => MD5.Create(), new Base64UrlByteArrayEncoder()))
                        .ToString();
                }
                return _defaultId;
            }
        }

        public static string FixedId
        {
            get
            {
                try
                {
                    if (_localStorage == null)
                    {
                        return null;
                    }

                    var lastSaveTime = _localStorage.GetLastSaveTime();
                    if (lastSaveTime.HasValue)
                    {
                        // Decrypts only when the file has changed since the last load;
                        // FixedIdTimestamp starts at DateTime.MinValue, so the first read with a
                        // file present always loads.
                        if (lastSaveTime.Value > FixedIdTimestamp)
                        {
                            var bytes = _localStorage.LoadBytes(false, true);
                            _fixedId = new Base64UrlByteArrayEncoder().Encode(bytes);
                            FixedIdTimestamp = lastSaveTime.Value;
                        }
                    }
                    else
                    {
                        _fixedId = null;
                    }
                }
                catch (Exception ex)
                {
                    // Any load failure clears the cached ID, so Current falls back to DefaultId
                    // instead of throwing.
                    Log.Instance.WriteException(ex, "load fixed ID", LogLevels.Info);
                    _fixedId = null;
                }

                return _fixedId;
            }
        }

        public static DateTime FixedIdTimestamp { get; private set; }

        public static void GenerateNewFixedId()
        {
            // A random GUID hashed to a 16-byte MD5 digest; FixedId reloads it once the file's
            // write time is later than FixedIdTimestamp.
            var bytes = MD5.Create().ComputeHash(Guid.NewGuid().ToByteArray());
            _localStorage.SaveBytes(bytes, true);
        }

        public static void DeleteFixedId()
        {
            _localStorage.Delete(true);
        }

        /// <summary>
        /// The constant GUID, combined with the machine and user, selects the same storage across
        /// runs for as long as its key file remains.
        /// </summary>
        internal static void Initialize() 
            => _localStorage = new LocalFileStorage(new Guid("66BBE9FA-0F90-4E8B-A6B9-A59AE4564A68"));

        #endregion
        #region private methods ========================================================================================

        private static DeviceIdBuilder GetBuilder()
        {
            return new DeviceIdBuilder()
                .AddMachineName()
                .AddWindowsUsername();
        }

        private static DeviceIdBuilder AddWindowsUsername(this DeviceIdBuilder b)
        {
            return b.AddComponent("UserName", new DeviceIdComponent(EnvironmentUtils.GetWindowsUsername()));
        }

        #endregion
    }
}
