/*
 * Writes a JObject as indented JSON to directory/fileName plus the strategy's extension and reads
 * it back, creating the folder before writing and treating a missing file as empty state.
 */
using System.IO;
using Architecture;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Serialization
{
    [CreateAssetMenu(menuName = "SavingStrategies/Json", fileName = "JsonStrategy")]
    public class JsonStrategy : FileSerializationStrategy
    {
        public override FileInfo SaveToFile(string fileName, string directoryPath, JObject state)
        {
            CreateDirectory(directoryPath);
            string path = PathEx.Combine(directoryPath, fileName + GetDotExtension());
            Debug.Log("Saving to " + path);
            // File.CreateText replaces any existing file at this path, so each save fully
            // overwrites the previous one.
            using (StreamWriter writer = File.CreateText(path))
            using (JsonWriter jsonWriter = new JsonTextWriter(writer))
            {
                var serializer = JsonSerializer.Create(new JsonSerializerSettings { Formatting = Formatting.Indented });
                serializer.Serialize(jsonWriter, state);
            }

            return new FileInfo(path);
        }

        public override JObject LoadJObjectFromFile(string fileName, string directoryPath)
        {
            var path = PathEx.Combine(directoryPath, fileName + GetDotExtension());
            // A missing file yields an empty object instead of an error, so a first load starts
            // from blank state.
            if (!File.Exists(path))
            {
                return new JObject();
            }

            using (StreamReader reader = File.OpenText(path))
            using (JsonReader jsonReader = new JsonTextReader(reader) { FloatParseHandling = FloatParseHandling.Double })
            {
                return JObject.Load(jsonReader);
            }
        }
    }
}
