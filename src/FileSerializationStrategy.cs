/*
 * Base asset for strategies that write a JObject to a file and read one back; subclasses choose
 * the file format, while the base builds the dotted extension and creates the target folder when
 * needed.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Serialization
{

    public abstract class FileSerializationStrategy : ScriptableObject
    {
        public string StrategyName;

        public string Extension;

        public abstract FileInfo SaveToFile(string fileName, string directoryPath, JObject state);

        public abstract JObject LoadJObjectFromFile(string fileName, string directoryPath);

        public string GetDotExtension()
        {
            // With Extension set to json, this gives .json, ready to append to a bare file name.
            return "." + Extension;
        }

        public void CreateDirectory(string directoryPath)
        {
            var directory = directoryPath;
            // An empty or null path names no folder, so nothing is created.
            if (Directory.Exists(directory) || string.IsNullOrEmpty(directory))
            {
                return;
            }

            Directory.CreateDirectory(directory);
        }
    }
}
