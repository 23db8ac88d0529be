/*
 * Inspector-authored list of SerializationPlan assets with a case-insensitive name lookup. The
 * lookup returns the first match, or logs an error and returns null when none matches.
 */
using System.Collections.Generic;
using System.Linq;
using Architecture;
using JetBrains.Annotations;
using UnityEngine;

namespace Serialization
{
    [CreateAssetMenu(fileName = "SerializationOptionsSO", menuName = "SO/Settings/SerializationOptionsSO")]
    public class SerializationOptions : ScriptableObject
    {
        public List<SerializationPlan> SerializationPlans;
        
        [CanBeNull]
        public SerializationPlan GetPlanByName(string presetName)
        {
            // Duplicate names are allowed in the list, but only the first plan with a given name
            // is ever returned.
            var plan = SerializationPlans.FirstOrDefault(e => (string.Equals(e.PlanName, presetName, System.StringComparison.OrdinalIgnoreCase)));
            
            if (plan == null)
            {
                Debug.LogError(" Cant find preset plan by name: " + presetName );
            }

            return plan;
        }
        
    }
}
