using System;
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
        /// Plays the clip once; completes when the clip has played to its end.
        /// </summary>
        public async UniTask PlaySFXAsync(string clipName)
        {
            var clip = _sfxClips.Find(e => e.name == clipName);
            _sfxSource.PlayOneShot(clip);
            await UniTask.Delay(TimeSpan.FromSeconds(clip.length), true);
        }
    }
}
