/*
 * Loads settings of type T by reading a whole JSON file and deserializing it with Json.NET,
 * rereading the file on every call.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace FiscalPrint.Config
{
    public class ConfigLoader<T>
    {
        private readonly string path;

        public ConfigLoader(string path)
        {
            // A null or empty path falls back to config.json in the application base directory.
            if (path == null || path.Length == 0)
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
            this.path = path;
        }

        public T GetConfigValues()
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }
    }
}
