/*
 * Puts a serialization plan's folder under Unity's per-application persistent data path plus
 * PathModifier, with GetFullPath turning the result into an absolute, normalized path.
 */
using System.IO;
using Architecture;
using UnityEngine;

namespace Serialization
{
    [System.Serializable]
    [CreateAssetMenu(fileName = "ApplicationPersistentSerializationPlan", menuName = "SO/Serialization/ApplicationPersistentSerializationPlan")]
    public class ApplicationPersistentSerializationPlan : SerializationPlan
    {
        public override string GetFullPathToDirectory()
        {
            return Path.GetFullPath(PathEx.Combine(Application.persistentDataPath, PathModifier));
        }
    }
}
