/*
 * Supplies the hardware identifier sent with every API call. A fixed ID stored in a local file
 * takes priority when present; otherwise a default ID hashed from the machine and user names is
 * used. The fixed ID is reread only when the file's save time is newer than the last one loaded.
 * Initialize must create the storage before a fixed ID can be read, generated or deleted.
 */
using System;
using System.Security.Cryptography;
using DeviceId;
using DeviceId.Components;
using DeviceId.Encoders;
using DeviceId.Formatters;
using Alnolix.Authorization.Logger;

namespace Alnolix.Authorization.AuthLib.Utils
{
    public static partial class HardwareId
    {
        private static string? _defaultId = null;
        private static string? _fixedId = null;
        private static LocalFileStorage? _localStorage = null;

        public static string Current => FixedId ?? DefaultId;

        public static string DefaultId
        {
            get
            {
                if (_defaultId == null)
                {
                    // Computed once and cached, so changing UseLowercaseUsername afterwards does
                    // not change it.
                    _defaultId = GetBuilder().UseFormatter(
                                new HashDeviceIdFormatter(() => MD5.Create(), new Base64UrlByteArrayEncoder()))
                            .ToString();
                }
                return _defaultId;
            }
        }

        public static string? FixedId
        {
            get
            {
                try
                {
                    // if we didn't manage to initialize storage, we shouldn't attempt to load the id (otherwise it somehow breaks the library and no daily checks are done afterwards)
                    if (_localStorage == null)
                        return null;

                    var lastSaveTime = _localStorage.GetLastSaveTime();
                    // A missing save time means there is no stored file, which clears the cached
                    // ID so Current falls back to the default.
                    if (lastSaveTime.HasValue)
                    {
                        // Reloads only when the save time is newer. A file saved after the last
                        // load is read again, while repeated reads of an unchanged file reuse the
                        // cached value.
                        if (lastSaveTime.Value > FixedIdTimestamp)
                        {
                            var bytes = _localStorage.LoadBytes(throwErrors: true);
                            _fixedId = new Base64UrlByteArrayEncoder().Encode(bytes!);
                            FixedIdTimestamp = lastSaveTime.Value;
                        }
                    }
                    else
                        _fixedId = null;
                }
                catch (Exception ex)
                {
                    Log.Instance.WriteException(ex, "load fixed ID", LogLevels.Warning);
                    _fixedId = null;
                }

                return _fixedId;
            }
        }

        /// <summary>
        /// Starts at DateTime.MinValue, so the first existing file with a later save time is
        /// loaded.
        /// </summary>
        public static DateTime FixedIdTimestamp { get; private set; } = new();

        public static void GenerateNewFixedId()
        {
            // The 16 hash bytes are stored raw, and FixedId encodes them as Base64Url when it
            // reads them.
            var newHash = MD5.Create().ComputeHash(Guid.NewGuid().ToByteArray());
            _localStorage!.SaveBytes(newHash!, true);
        }

        public static void DeleteFixedId()
        {
            _localStorage!.Delete(true);
        }

        internal static void Initialize()
        {
            _localStorage = new(new("66BBE9FA-0F90-4E8B-A6B9-A59AE4564A68"));
        }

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
    }
}
