/*
 * Persists remembered questions as indented JSON in a settings.json file. Deserialize returns an
 * empty collection when the file is missing, and Serialize overwrites the whole file.
 */
using ElmerexNET.Core.IO;
using System;
using System.IO;
using System.Reflection;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace RICBox.Product.R_RAA2S425x
{
    public class SettingsSerializer : ISettingsSerializer
    {
        /// <summary>
        /// Example: assembly name "RICBox.Product.R_RAA2S425x" gives the folder "R_RAA2S425x" under
        /// the plugin path.
        /// </summary>
        private readonly string _fileName = $@"{DefaultPaths.RICBoxProductPluginPath}\{Assembly.GetExecutingAssembly().GetName().Name.Replace("RICBox.Product.", string.Empty)}\settings.json";

        public ObservableCollection<RememberedQuestion> Deserialize()
        {
            ObservableCollection<RememberedQuestion> settings = new ();
            if (File.Exists(_fileName))
            {
                string readText;
                using (StreamReader reader = new StreamReader(_fileName))
                {
                    readText = reader.ReadToEnd();
                }

                // If the file holds the JSON literal null, this yields null, which is returned as
                // is.
                settings = JsonSerializer.Deserialize<ObservableCollection<RememberedQuestion>>(readText);
            }

            return settings;
        }

        public void Serialize(ObservableCollection<RememberedQuestion> settings)
        {
            // The StreamWriter path constructor truncates any existing file. It throws
            // DirectoryNotFoundException if the folder does not exist.
            using (StreamWriter writer = new (_fileName))
            {
                writer.Write(JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            }
        }
    }
}
