/*
 * Holds the game's user settings and applies each one to the engine (audio mixer, screen, cursor,
 * quality settings, frame rate) through its Set* methods. After each change it raises a
 * per-setting Action so that UI can follow. Initialize first copies the defaults into the fields
 * without touching the engine, then loads the globalSettings plan. A loaded object with values is
 * restored through SavingManager; otherwise every default is applied. As ISavable it captures all
 * values as one JObject under fixed keys and restores them, using defaults for missing keys.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;    
using System;                  
using System.Collections.Generic;
using Architecture;
using UnityEngine;
using UnityEngine.Audio;
using Zenject;
using Serialization;
using Debug = UnityEngine.Debug;

namespace Serialization
{
    public class SettingsManager : IInitializable, ISavable
    {
        [Inject] private AudioMixer _audioMixer;
        [Inject] private SerializationManager _serializationManager;
        [Inject] private SavingManager _savingManager;

        /// <summary>
        /// Plan name used for both load and save; LoadJObjectByPlanName also uses it as the file
        /// name on load.
        /// </summary>
        private string _settingsPlanPresetName = "globalSettings";
        
        [Space(20f)]
        public bool DefaultShowTutorials = true;
        public bool ShowTutorials;
        public Action OnShowTutorialsChanged;
       
        public float DefaultMasterVolume = 0.7f;
        public float MasterVolume;
        public Action OnMasterVolumeChanged;
        
        public float DefaultBGMVolume = 0.7f;
        public float BGMVolume;
        public Action OnBGMVolumeChanged;
        
        public float DefaultSFXVolume = 0.7f;
        public float SFXVolume;
        public Action OnSFXVolumeChanged;
        
        public float DefaultVoiceVolume = 0.7f;
        public float VoiceVolume; 
        public Action OnVoiceVolumeChanged;
        
        public Action OnFullScreenModeChanged;
        public int DefaultFullScreenMode; // exclussive fullscreen ...
        public int FullScreenMode;
        
        public Action OnLockCursorChanged;
        public bool DefaultLockCursor; 
        public bool LockCursor; 
        
        public Action OnResolutionChanged;
        public int ResolutionWidth;
        public int ResolutionHeight;
        
        public Action OnVSyncChanged;
        public int DefaultVSync; // 0 - disabled, 1 - enabled
        public int VSync;

        public Action OnFramerateChanged;
        public int DefaultResolutionWidth = 1920; // 1280x720, 1920x1080
        public int DefaultResolutionHeight = 1080;
        public int DefaultFramerate = 60;
        public int Framerate;


        
        public void SetShowTutorials(bool v)
        {
            ShowTutorials = v;
            OnShowTutorialsChanged?.Invoke();
        }

        public void SetMixerMasterVolume(float value)
        {
            MasterVolume = value;
            // Converts the linear slider value to decibels for the exposed mixer parameter: 1
            // gives 0 dB, 0.7 about -3.1 dB and 0.1 gives -20 dB. The linear value is what gets
            // stored and saved.
            _audioMixer.SetFloat("MASTER", Mathf.Log10(value) * 20);
            OnMasterVolumeChanged?.Invoke();
        }
        
        public void SetMixerBGMVolume(float value)
        {
            BGMVolume = value;
            // Same linear-to-decibel conversion as master, applied to the BGM parameter.
            _audioMixer.SetFloat("BGM", Mathf.Log10(value) * 20);
            OnBGMVolumeChanged?.Invoke();
        }
        
        public void SetMixerSFXVolume(float value)
        {
            SFXVolume = value;
            _audioMixer.SetFloat("SFX", Mathf.Log10(value) * 20);
            OnSFXVolumeChanged?.Invoke();
        }
        
        public void SetMixerVOICEVolume(float value)
        {
            VoiceVolume = value;
            _audioMixer.SetFloat("VOICE", Mathf.Log10(value) * 20);
            OnVoiceVolumeChanged?.Invoke();
        }

        public void SetFullscreenMode(int value)
        {
            FullScreenMode = value;
            // The stored int is the dropdown index; the engine receives the mapped enum.
            Screen.fullScreenMode = GetFullscreenModeEnumFromInt(value);
            OnFullScreenModeChanged?.Invoke();
        }

        public static FullScreenMode GetFullscreenModeEnumFromInt(int value)
        {
            // Index order matches the panel's list: 0 exclusive, 1 borderless window, 2 windowed.
            // Any other value, negatives included, falls back to exclusive.
            switch (value) 
            {
                case 0:
                    return UnityEngine.FullScreenMode.ExclusiveFullScreen;
                
                case 1:
                    return UnityEngine.FullScreenMode.FullScreenWindow;
                
                case 2: 
                    return UnityEngine.FullScreenMode.Windowed;
                default: 
                    return UnityEngine.FullScreenMode.ExclusiveFullScreen;
            }
        }

        internal void SetLockCursor(bool v)
        {
            LockCursor = v;
            if (v)
            {
                // True confines the cursor to the window rather than locking it in place; false
                // frees it.
                Cursor.lockState = CursorLockMode.Confined;
            }
            else
            {
                Cursor.lockState = CursorLockMode.None;
            }
            OnLockCursorChanged?.Invoke();
        }
        
        public void SetResolution(int width, int height)
        {
            ResolutionWidth = width;
            ResolutionHeight = height;
            // Uses the current FullScreenMode, so callers that change both must set the mode
            // first, as SetDefaultSettings and RestoreFromJToken do.
            Screen.SetResolution(width, height, GetFullscreenModeEnumFromInt(FullScreenMode));
            OnResolutionChanged?.Invoke();
        }
        
        public void SetVSync(int value)
        {
            VSync = value;
            // A count of 0 turns vSync off and 1 syncs to every vertical blank; while the count is
            // above 0, Unity ignores targetFrameRate.
            QualitySettings.vSyncCount = value;
            OnVSyncChanged?.Invoke();
        }
        
        public void SetFramerate(int value)
        {
            Framerate = value;
            Application.targetFrameRate = value;
            
            if (Application.isEditor)
            {
                // In the editor the frame rate is capped at 30 regardless, while Framerate keeps
                // the chosen value, so that value is still saved and shown.
                Application.targetFrameRate = 30;
            }
            
            OnFramerateChanged?.Invoke();
        }
        

        public void Initialize()
        {
            // Fields get their defaults first, so they hold defined values before anything is
            // loaded; only LoadSettings touches the engine.
            AssignDefaultSettings();
            LoadSettings();
        }

        private void LoadSettings()
        {
            var jsonSettings = _serializationManager.LoadJObjectByPlanName(_settingsPlanPresetName);
            
            // HasValues is false for an object with no properties, so empty saved content leads to
            // the defaults being applied to the engine.
            if (jsonSettings.HasValues)
            {
                _savingManager.RestoreISavableFromJObject(this, jsonSettings);
            }
            else
            {
                SetDefaultSettings();
            }
        }
        
        
        
        // assign default vars
        private void AssignDefaultSettings()
        {
            // Plain field assignment with no mixer, screen or event side effects, unlike
            // SetDefaultSettings.
            ShowTutorials = DefaultShowTutorials;
            
            MasterVolume = DefaultMasterVolume;
            BGMVolume = DefaultBGMVolume;
            SFXVolume = DefaultSFXVolume;
            VoiceVolume = DefaultVoiceVolume;
            
            FullScreenMode = DefaultFullScreenMode;
            LockCursor = DefaultLockCursor;
            
            ResolutionWidth = DefaultResolutionWidth;
            ResolutionHeight = DefaultResolutionHeight;
            
            VSync = DefaultVSync; 
            Framerate = DefaultFramerate;
        }

        
        private void SetDefaultSettings()
        {
            // Each call applies the value to the engine and raises its change event, so an open
            // options panel updates too.
            SetShowTutorials(DefaultShowTutorials);
            
            SetMixerMasterVolume(DefaultMasterVolume);
            SetMixerBGMVolume(DefaultBGMVolume);
            SetMixerSFXVolume(DefaultSFXVolume);
            SetMixerVOICEVolume(DefaultVoiceVolume);

            SetFullscreenMode(DefaultFullScreenMode);  
            SetLockCursor(DefaultLockCursor);
            SetResolution(DefaultResolutionWidth, DefaultResolutionHeight);
            SetVSync(DefaultVSync);
            SetFramerate(DefaultFramerate);
        }
       
        #region SAVELOAD
        public void Save()
        {
            // No custom name is passed, so this writes the plan's default file; the cast succeeds
            // because CaptureAsJToken always builds a JObject.
            _serializationManager.SaveJObjectByPlan(CaptureAsJToken()as JObject, _settingsPlanPresetName);
        }
        public JToken CaptureAsJToken()
        {
            JObject state = new JObject();
            // These key names must match the ones read in RestoreFromJToken, or saved values fall
            // back to their defaults on load.
            IDictionary<string, JToken> stateDict = state;

            stateDict["ShowTutorials"] = ShowTutorials;
            stateDict["MasterVolume"] = MasterVolume;
            stateDict["BGMVolume"] = BGMVolume; 
            stateDict["SFXVolume"] = SFXVolume; 
            stateDict["VoiceVolume"] = VoiceVolume; 
            
            stateDict["FullScreenMode"] = FullScreenMode; 
            stateDict["LockCursor"] = LockCursor; 
            
            stateDict["ResolutionWidth"] = ResolutionWidth; 
            stateDict["ResolutionHeight"] = ResolutionHeight; 
            
            stateDict["VSync"] = VSync; 
            stateDict["Framerate"] = Framerate; 
            
            return state;
        }

        public void RestoreFromJToken(JToken state)
        {
            // Anything other than a JObject is ignored, leaving the current values untouched.
            if (state is JObject jObject)
            {
                
                // Each key falls back to its default when absent. The Set* calls apply and
                // announce every value, and fullscreen mode is restored before resolution because
                // SetResolution uses it.
                SetShowTutorials(GetSaveValue(jObject,"ShowTutorials", DefaultShowTutorials));
                
                SetMixerMasterVolume(GetSaveValue(jObject,"MasterVolume", DefaultMasterVolume));
                
                SetMixerBGMVolume(GetSaveValue(jObject,"BGMVolume", DefaultBGMVolume));
                
                SetMixerSFXVolume(GetSaveValue(jObject,"SFXVolume", DefaultSFXVolume));
                
                SetMixerVOICEVolume(GetSaveValue(jObject,"VoiceVolume", DefaultVoiceVolume));
                
                
                SetFullscreenMode(GetSaveValue(jObject, "FullScreenMode", DefaultFullScreenMode)); 
                SetLockCursor(GetSaveValue(jObject,"LockCursor", DefaultLockCursor)); 
                
                SetResolution(GetSaveValue(jObject,"ResolutionWidth", DefaultResolutionWidth), 
                    GetSaveValue(jObject,"ResolutionHeight", DefaultResolutionHeight) ); 
                
                SetVSync(GetSaveValue(jObject, "VSync", DefaultVSync)); 
                SetFramerate(GetSaveValue(jObject, "Framerate", DefaultFramerate)); 
            }
        }

        public void ResetState()
        {
           // Re-applies and announces all defaults; nothing is written until Save is called.
           SetDefaultSettings();
        }
        #endregion

        #region SAVE API
        // And Next functions are handy shortcut to directly use the JSON by variables

        private T GetSaveValue<T>(JObject jObject, string name, T def)
        {
            return GetSaveValue<T>(jObject, name, def, out var foundSaveValue);
        }
            
        /// <summary>
        /// A missing key returns def with foundSaveValue false. A present key is converted with
        /// ToObject, so a stored 0.5 read as float gives 0.5f, while a value that cannot convert to
        /// T throws.
        /// </summary>
        private T GetSaveValue<T>(JObject jObject, string name, T def, out bool foundSaveValue)
        {
            foundSaveValue = false;
            if (jObject.TryGetValue(name, out var saveValue))
            {
                foundSaveValue = true;
                return saveValue.ToObject<T>();
            }
            else
            {
                return def;
            }
        }
        #endregion
    }
}
