using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Architecture
{
    /// <summary>
    /// Scene object that plays the game's sound effects, by clip name, through its AudioSource.
    /// </summary>
    public class AudioManager : MonoBehaviour
    {
        [SerializeField] private AudioSource _sfxSource;
        [SerializeField] private List<AudioClip> _sfxClips;

        /// <summary>
        /// Plays the clip once, over any sound the source is playing.
        /// </summary>
        public UniTask PlaySFXAsync(string clipName)
        {
            _sfxSource.PlayOneShot(_sfxClips.Find(e => e.name == clipName));
            return UniTask.CompletedTask;
        }
    }
}
