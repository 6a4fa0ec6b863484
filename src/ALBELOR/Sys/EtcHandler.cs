/*
 * Reads a settings object of type T from a JSON file, using the path in the environment variable
 * when that is set. If the file is missing, it is created, folders included, holding a new T's
 * defaults, and those defaults are returned. Public fields are serialized too, indented.
 */
using System;
using System.IO;
using System.Text.Json;


namespace ALBELOR.Sys
{
	public static class EtcHandler<T> where T : new()
	{
		static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

		public static T LoadOrCreate(string variable, string path)
		{
			path = Environment.GetEnvironmentVariable(variable) ?? path;

			if (File.Exists(path))
				return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);

			T settings = new T();

			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));

			File.WriteAllText(path, JsonSerializer.Serialize(settings, Options));

			return settings;
		}
	}
}
