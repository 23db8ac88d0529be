/*
 * Front end over SerializationOptions: plans are looked up by name, and each plan's
 * FileSerializationStrategy does the actual save and load. The static helpers walk a plan's
 * directory tree, through subfolders and with any extension, to list files, find one or pick the
 * newest. When the directory is missing they return null or an empty sequence instead of throwing.
 */
using System.Collections.Generic;
using System.Linq;
using Architecture;
using JetBrains.Annotations;
using Newtonsoft.Json.Linq;
using Zenject;
using System.IO;

namespace Serialization
{
    public class SerializationManager
    {
        /// <summary>
        /// Injected field; every plan lookup in the instance methods goes through it.
        /// </summary>
        [Inject] private SerializationOptions _serializationOptions;


        #region  SAVE AND LOAD STATES
        
        //developer api
        public void SaveJObjectByPlan(JObject jObject, string planName)
        {
            // GetPlanByName logs an error and returns null for an unknown name.
            var plan =  _serializationOptions.GetPlanByName(planName);
            plan.SaveToFile(jObject);
        }
        
        //developer api
        public void SaveJObjectByPlan(JObject jObject, string customFileName, string planName)
        {
            var plan =  _serializationOptions.GetPlanByName(planName);
            // customFileName replaces the plan's DefaultFileName when it is non-empty; the plan
            // applies that fallback, not this method.
            plan.SaveToFile(jObject, customFileName);
        }
        
        //developer api
        public JObject LoadJObjectByPlanName(string planName)
        {
            var plan =  _serializationOptions.GetPlanByName(planName);
            // The plan name is passed as the file name, so the file loaded is named after the plan
            // rather than its DefaultFileName; the plan strips any extension first.
            return plan.LoadJObjectFromFile(planName);
        }
        #endregion

        #region  SERIALIZATION API
        public JObject LoadJObjectByFileInfo(FileInfo fileInfo, FileSerializationStrategy fileSerializationStrategy)
        {
            // Splits the FileInfo into a bare name and its directory, bypassing any plan's
            // directory and default name.
            return fileSerializationStrategy.LoadJObjectFromFile(Path.GetFileNameWithoutExtension(fileInfo.Name), fileInfo.DirectoryName);
        }
        
        
        public bool IsFileExistBySerializationPlan(SerializationPlan plan)
        {
            var files = EnumerateFilesNames(plan);
            // Case-insensitive substring test on names without extension, across subfolders: a
            // DefaultFileName of "settings" also matches "old_settings_2".
            return files.Any(f => f.Contains(plan.DefaultFileName, System.StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<string> EnumerateFilesNames(SerializationPlan plan)
        {
            return EnumerateFilesNames(plan.GetFullPathToDirectory());
        }
        
        /// <summary>
        /// Iterator method: the Exists check runs on first enumeration, not at call time, and a
        /// missing directory yields nothing.
        /// </summary>
        public IEnumerable<string> EnumerateFilesNames(string fullDirectoryPath)
        {
            if (!Directory.Exists(fullDirectoryPath))
            {
                yield break;
            }
            
            foreach (var f in Directory.EnumerateFiles(fullDirectoryPath, "*.*", SearchOption.AllDirectories))
            {
                yield return System.IO.Path.GetFileNameWithoutExtension(f);
            }
        }

        
        /// <summary>
        ///  slow api   call for utility only... if you wanna process some name
        ///  fileName should represent actual plan.PlanName....
        /// </summary>
        /// <param name="plan"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        [CanBeNull] public static FileInfo GetFileInfo(SerializationPlan plan, string fileName)
        {
            if (!Directory.Exists(plan.GetFullPathToDirectory()))
            {
                return null;
            }
            
            foreach (var f in Directory.EnumerateFiles(plan.GetFullPathToDirectory(), "*.*", SearchOption.AllDirectories))
            {
                // The first match in enumeration order wins; EqualsEx makes the comparison.
                if (fileName.EqualsEx(System.IO.Path.GetFileNameWithoutExtension(f)))
                {
                    return new FileInfo(f);
                }
            }
            return null;
        }

        /// <summary>
        /// Yields every file under the plan's directory, subfolders included; a missing directory
        /// gives an empty sequence.
        /// </summary>
        public static IEnumerable<FileInfo> EnumerateFiles(SerializationPlan plan)
        {
            if (!Directory.Exists(plan.GetFullPathToDirectory()))
            {
                yield break;
            }
            
            foreach (var f in Directory.EnumerateFiles(plan.GetFullPathToDirectory(), "*.*", SearchOption.AllDirectories))
            {
                yield return new FileInfo(f);
            }
        }
        
        public static IEnumerable<FileInfo> EnumerateFiles(string fullPath)
        {
            if (!Directory.Exists(fullPath))
            {
                yield break;
            }
            
            foreach (var f in Directory.EnumerateFiles(fullPath, "*.*", SearchOption.AllDirectories))
            {
                yield return new FileInfo(f);
            }
        }
        #endregion

        #region  SerializationOptions 

        public SerializationOptions GetOptions()
        {
            return _serializationOptions;
        }
        #endregion
        
        #region UTIL

        [CanBeNull] 
        public static FileInfo GetLastWriteTimeFileInfoFromPath(string fullPath )
        {
            // Appending a separator makes GetDirectoryName return this directory instead of its
            // parent: "Saves/Slots" becomes "Saves/Slots/" and then "Saves/Slots" again.
            if (!fullPath.EndsWith("\\" ) && !fullPath.EndsWith("//"))
            {
                fullPath += "/";
            }

            fullPath = System.IO.Path.GetDirectoryName(fullPath);
            if (!Directory.Exists(fullPath))
            {
                return null;
            }
            
            FileInfo last = null;
            foreach (var f in EnumerateFiles(fullPath))
            {
                // The first file seeds last; comparing it with itself is not greater, so it is
                // kept. Later files replace it only when strictly newer, so ties keep the one
                // enumerated first.
                if (last is null)
                {
                    last = f;
                }
                
                if (f.LastWriteTime.CompareTo(last.LastWriteTime) > 0)
                {
                    last = f;
                }
            }

            // Null when the directory holds no files.
            return last;
        }
        #endregion
    }
}
