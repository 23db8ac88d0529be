using Newtonsoft.Json.Linq;

namespace Serialization
{
    /// <summary>
    /// Implement this to add saving to a component.
    /// </summary>
    public interface ISavable
    {
        /// <summary>
        /// Return a JToken that should be saved from this instance.
        /// </summary>
        JToken CaptureAsJToken();
        /// <summary>
        /// Restore the state given the JToken in the saved format.
        /// </summary>
        void RestoreFromJToken(JToken state);

        /// <summary>
        /// Brings the instance back to its starting state, without saved data.
        /// </summary>
        void ResetState();
    }
}
