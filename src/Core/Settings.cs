using Newtonsoft.Json;
using System.IO;

namespace Docker.Core
{
    /// <summary>
    /// The folders that the user's settings file names; a setting it lacks keeps its default.
    /// </summary>
    public class Settings
    {
        public Settings()
        {
            DataFolder = Paths.DefaultHyperVDataRoot;
            CustomWslDistroDir = Paths.DefaultWslDistroDir;
        }

        public Settings(string path) : this()
        {
            JsonConvert.PopulateObject(File.ReadAllText(path), this);
        }

        public string DataFolder { get; set; }

        public string CustomWslDistroDir { get; set; }
    }
}
