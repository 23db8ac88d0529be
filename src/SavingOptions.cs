/*
 * A ScriptableObject asset that lists the named saving strategies and the root save folder
 * modifier; SavingManager looks strategies up by name, case-insensitively.
 */
using System;
using System.Collections.Generic;
using Architecture;
using UnityEngine;
using UnityEngine.Serialization;

namespace Serialization
{
    [Serializable]
    [CreateAssetMenu(fileName = "SavingOptions", menuName = "SO/Settings/SavingOptions")]
    public class SavingOptions : ScriptableObject
    {
        public SerializationOptions SerializationOptions;

        public List<SavingStrategy> SavingStrategies;

        public SavingStrategy GetSavingStrategyByStrategyName(string strategyName)
        {
            // Find returns the first strategy whose name matches, ignoring case.
            var plan = SavingStrategies.Find(e => e.SavingStrategyName
                .Equals(strategyName, StringComparison.InvariantCultureIgnoreCase));
            if (plan == null)
            {
                // A missing name is only logged, and null is returned to the caller.
                Debug.Log("Cant find saving strategy by strategy name :" + strategyName);
            }

            return plan;
        }

        /// <summary>
        ///     Used for specifying versions (/1.0.0?)
        /// </summary>
        public string RootSaveFolderPathModifier = "saves";
    }

    [Serializable]
    public class SavingStrategy
    {
        /// <summary>
        /// File paths are matched against this name and parsed as a SaveType, ignoring case.
        /// </summary>
        public string SavingStrategyName;
        /// <summary>
        /// FormerlySerializedAs keeps values that existing assets stored under the old field name.
        /// </summary>
        [FormerlySerializedAs("SerializationPlan")] public SerializationPlan serializationStrategy;
        /// <summary>
        /// Compared with each entity's collectorTag to choose which entities a save captures.
        /// </summary>
        public string CollectorTag;
    }
}
