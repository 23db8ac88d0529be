/*
 * Abstract asset describing where and how one kind of data is stored. Subclasses supply the
 * directory, FileSerializationStrategy reads and writes the file, and DefaultFileName is used
 * whenever no file name is given.
 */
using JetBrains.Annotations;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Serialization
{
    [Serializable]
    public abstract class SerializationPlan : ScriptableObject
    {
        public string PlanName;
        public FileSerializationStrategy FileSerializationStrategy;

        public string PathModifier;
        public string DefaultFileName;

        #region  API
        //manager used this
        public abstract string GetFullPathToDirectory();
        
        //manager used this
        public JObject LoadJObjectFromFile([CanBeNull] string fileName)
        {
            // Strips any extension, so "slot1.json" becomes "slot1"; a null name stays null and
            // then falls back to DefaultFileName.
            fileName = Path.GetFileNameWithoutExtension(fileName);

            var usedFileName = !string.IsNullOrEmpty(fileName) ? fileName : DefaultFileName;
            return FileSerializationStrategy
                .LoadJObjectFromFile(usedFileName, GetFullPathToDirectory());
        }
        
        //manager used this
        public FileInfo SaveToFile(JObject jObject, [CanBeNull] string fileName = null)
        {
            // Unlike loading, the name is passed on unchanged, extension included.
            var usedFileName = !string.IsNullOrEmpty(fileName) ? fileName : DefaultFileName;
            return FileSerializationStrategy.SaveToFile(usedFileName, GetFullPathToDirectory(), jObject);
        }

        
        public bool IsFileExistContainingName(string namePart)
        {
            var options = new EnumerationOptions();
            options.MatchCasing = MatchCasing.CaseInsensitive;
            options.RecurseSubdirectories = true;
            
            // The pattern is "*part*" plus the strategy's extension, matched case-insensitively
            // through subfolders; Directory.EnumerateFiles throws DirectoryNotFoundException if
            // the directory does not exist.
            return Directory.EnumerateFiles(GetFullPathToDirectory(), "*" + namePart + "*" + FileSerializationStrategy.GetDotExtension(),
                    options )
                .ToList().Count > 0;
        }
        #endregion
    }
}
