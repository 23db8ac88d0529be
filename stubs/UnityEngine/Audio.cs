// Stand-in for the Unity engine's sound device: AudioClip, AudioSource (which keeps the clips it
// has played, where the engine would send them to the speakers) and the AudioMixer's exposed
// parameters.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        /// <summary>
        /// A clip of silence; this stand-in keeps no samples.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name };
    }

    public class AudioSource : MonoBehaviour
    {
        public readonly List<AudioClip> PlayedClips = new List<AudioClip>();

        public void PlayOneShot(AudioClip clip) => PlayedClips.Add(clip);
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> _parameters = new Dictionary<string, float>();

        public bool SetFloat(string name, float value)
        {
            _parameters[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) => _parameters.TryGetValue(name, out value);
    }
}
