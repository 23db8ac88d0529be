using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Serialization
{
    /// <summary>
    /// Scene object whose ISavable components SavingManager captures, restores and resets as one
    /// entry, stored under the entity's unique identifier. Each component's state is keyed by its
    /// type.
    /// </summary>
    public class JsonSavableEntity : MonoBehaviour
    {
        /// <summary>
        /// A save captures only the entities whose tag matches its strategy's CollectorTag.
        /// </summary>
        public string collectorTag;
        [SerializeField] private string uniqueIdentifier;

        public string GetUniqueIdentifier()
        {
            return uniqueIdentifier;
        }

        public JToken CaptureAsJToken()
        {
            var state = new JObject();
            foreach (var savable in GetComponents<ISavable>())
            {
                state[savable.GetType().ToString()] = savable.CaptureAsJToken();
            }

            return state;
        }

        /// <summary>
        /// A component whose key the state lacks keeps its current state.
        /// </summary>
        public void RestoreFromJToken(JToken state)
        {
            var stateDict = (JObject)state;
            foreach (var savable in GetComponents<ISavable>())
            {
                if (stateDict.TryGetValue(savable.GetType().ToString(), out var savableState))
                {
                    savable.RestoreFromJToken(savableState);
                }
            }
        }

        public void ResetState()
        {
            foreach (var savable in GetComponents<ISavable>())
            {
                savable.ResetState();
            }
        }
    }
}
