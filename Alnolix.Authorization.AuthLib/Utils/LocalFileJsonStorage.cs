/*
 * Typed wrapper over LocalFileStorage that stores one value of T as UTF-8 JSON with the shared
 * serializer settings, leaving encryption and file access to the base class.
 */
using Alnolix.Authorization.Logger;
using Newtonsoft.Json;
using System;
using System.Text;

namespace Alnolix.Authorization.AuthLib.Utils
{
	public class LocalFileJsonStorage<T> : LocalFileStorage
	{
		public LocalFileJsonStorage(Guid storageId, bool notifyWhenDeleted = false, bool writeTraceLogs = false)
			: base(storageId, notifyWhenDeleted, writeTraceLogs)
		{
		}

		public T Load(bool checkExists = false, bool throwErrors = true)
		{
			try
			{
				// Base errors are always rethrown here so that throwErrors is decided once, in the
				// catch below.
				var bytes = this.LoadBytes(checkExists, true);

				// Null bytes mean checkExists found no file; the method then returns default(T),
				// e.g. DateTime.MinValue.
				if (bytes != null)
				{
					var json = Encoding.UTF8.GetString(bytes);
					var deserialized = JsonConvert.DeserializeObject<T>(json, Serialization.DefaultSettings);

					if (_writeTraceLogs)
					{
						Log.Instance.Write($"TRACE storage load {_storageId}, json: {json}", LogLevels.Debug);
						Log.Instance.Write($"TRACE storage load {_storageId}, obj: {deserialized}", LogLevels.Debug);
					}

					return deserialized;
				}
			}
			catch (Exception ex)
			{
				if (throwErrors)
					throw;
				else
					Log.Instance.WriteException(ex, $"CAUGHT load local json storage: {_storageId}", LogLevels.Verbose);
			}

			return default(T);
		}

		public bool Save(T obj, bool throwErrors = true)
		{
			try
			{
				var json = JsonConvert.SerializeObject(obj, Serialization.DefaultSettings);
				var bytes = Encoding.UTF8.GetBytes(json);

				if (_writeTraceLogs)
				{
					Log.Instance.Write($"TRACE save {_storageId}, obj: {obj}", LogLevels.Debug);
					Log.Instance.Write($"TRACE save {_storageId}, json: {json}", LogLevels.Debug);
				}

				// Returns the base result; with throwErrors false a failure is logged and false
				// returned instead.
				return this.SaveBytes(bytes, true);
			}
			catch (Exception ex)
			{
				if (throwErrors)
					throw;
				else
					Log.Instance.WriteException(ex, $"CAUGHT save local json storage: {_storageId}", LogLevels.Verbose);
			}

			return false;
		}
	}
}
