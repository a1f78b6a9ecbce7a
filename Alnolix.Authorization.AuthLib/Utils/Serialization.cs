/*
 * Shared Json.NET settings whose VersionConverter writes System.Version values as strings, used by
 * the local JSON storage.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace Alnolix.Authorization.AuthLib.Utils
{
	static class Serialization
	{
		public static JsonSerializerSettings DefaultSettings = new JsonSerializerSettings() { Converters = new List<JsonConverter>() { new VersionConverter() } };
	}
}
