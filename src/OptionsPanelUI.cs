/*
 * Keeps the options panel's controls and SettingsManager in two-way sync. For each setting, a
 * control's OnUIChanged handler writes the new value into SettingsManager, sets madeChanges and
 * plays a click. The manager's matching change event writes the value back into the control
 * through the WithoutNotify setters, so the echo does not count as a user edit. OnEnable
 * subscribes both directions and pulls the current values at once, and OnDisable removes every
 * subscription. Settings are written only when the view starts disappearing after a change; a
 * resolution change is applied at once but can be reverted through a confirm dialog.
 */
using System.Collections.Generic;
using System.Linq;
using Architecture;
using Cysharp.Threading.Tasks;
using Serialization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using Debug = UnityEngine.Debug;

namespace Serialization
{
    public class OptionsPanelUI : MonoBehaviour
    {
        /// <summary>
        /// Filled by Construct; OnEnable and OnDisable dereference both, so injection has to happen
        /// before the panel is enabled.
        /// </summary>
        private SettingsManager _settingsManager;
        AudioManager _audioManager;
        
        /// <summary>
        /// Its StateChanged event decides when settings are written to disk; see ViewStateChanged.
        /// </summary>
        public ViewMono ViewMono;
        
        [Space(40f)]
        [Header("Gameplay")]
        [SerializeField] private OptionsToggleUI ShowTutorialsToggle;
        
        [Space(40f)]
        [Header("Audio")]
        [SerializeField] private OptionsSliderUI MasterSlider;
        [SerializeField] private OptionsSliderUI BGMSlider;
        [SerializeField] private OptionsSliderUI SFXSlider;
        [SerializeField] private OptionsSliderUI VoiceSlider;
        
        [Space(40f)]
        [Header("Graphics")]
        [SerializeField] private OptionsDropdownUI FullScreenModeDropdown;
        [SerializeField] private OptionsToggleUI LockCursorToggle;
        [SerializeField] private OptionsDropdownUI ResolutionsDropdown;
        [SerializeField] private PopupDialogUI resolutionPopupDialog;
        [SerializeField] private OptionsToggleUI VSyncToggle;
        [SerializeField] private OptionsDropdownUI FramerateDropdown;

        /// <summary>
        /// Set by every control handler and by the resolution Confirm button, cleared when the view
        /// appears; it decides whether Save runs when the view disappears.
        /// </summary>
        private bool madeChanges = false;
        
        // SAVING PREVIOUS RESOLUTION FOR LATER REVERT
        private int prevResWidth;
        /// <summary>
        /// Read by the Cancel button's callback, which may run later, so these must hold the size
        /// from before SetResolutionInManager applied the new one.
        /// </summary>
        private int prevResHeight;

        #region  zenject setup
        [Inject]
        public void Construct(SettingsManager settingsManager, AudioManager audioManager)
        {
            _settingsManager = settingsManager;
            _audioManager = audioManager;
        }
        #endregion
        
        #region events logic
        /// <summary>
        /// Handlers are added on every enable and removed in OnDisable, so each is added once
        /// however often the panel is shown.
        /// </summary>
        private void OnEnable()
        {
            // Each OnEnable* block subscribes and then calls its sync method once, so the controls
            // show the current settings even if no change event fires while the panel is open.
            OnEnableAudio();
            OnEnableGameplay();
            OnEnableGraphics();
            
            ViewMono.StateChanged += ViewStateChanged;
        }

        
        
        private void OnDisable()
        {
            // Every += in the OnEnable* methods has a matching -= here; a new setting needs both,
            // or a disabled panel keeps receiving manager events and the next enable adds a second
            // handler.
            ViewMono.StateChanged -= ViewStateChanged;

            ShowTutorialsToggle.OnUIChanged -= OnShowTutorialsToggleChanged;
            _settingsManager.OnShowTutorialsChanged -= OnShowTutorialsChanged;
            MasterSlider.OnUIChanged -= OnMasterSliderChanged;
            _settingsManager.OnMasterVolumeChanged -= OnMasterVolumeChanged;
            BGMSlider.OnUIChanged -= OnBGMSliderChanged;
            _settingsManager.OnBGMVolumeChanged -= OnBGMVolumeChanged;
            SFXSlider.OnUIChanged -= OnSFXSliderChanged;
            _settingsManager.OnSFXVolumeChanged -= OnSFXVolumeChanged;
            VoiceSlider.OnUIChanged -= OnVoiceSliderChanged;
            _settingsManager.OnVoiceVolumeChanged -= OnVoiceVolumeChanged;
            FullScreenModeDropdown.OnUIChanged -= OnFullScreenModeDropdownChanged;
            _settingsManager.OnFullScreenModeChanged -= OnFullScreenModeChanged;
            LockCursorToggle.OnUIChanged -= OnLockCursorToggleChanged;
            _settingsManager.OnLockCursorChanged -= OnLockCursorChanged;
            ResolutionsDropdown.OnUIChanged -= OnResolutionDropdownChanged;
            _settingsManager.OnResolutionChanged -= OnResolutionChanged;
            VSyncToggle.OnUIChanged -= OnVSyncToggleChanged;
            _settingsManager.OnVSyncChanged -= OnVSyncChanged;
            FramerateDropdown.OnUIChanged -= OnFramerateDropdownChanged;
            _settingsManager.OnFramerateChanged -= OnFramerateChanged;
        }

        /// <summary>
        /// Appearing starts a fresh edit session by clearing madeChanges; Disappearing writes the
        /// settings file only if something changed in that session. Other states are ignored.
        /// </summary>
        private void ViewStateChanged(ViewState? previousState, ViewState currentState)
        {
            if (currentState == ViewState.Appearing)
            {
                madeChanges = false;
            }
            
            if (currentState == ViewState.Disappearing && madeChanges)
            {
                _settingsManager.Save();
            }
        }

        public void PDSound()
        {
            _audioManager.PlaySFXAsync("click1");
        }
        #endregion

        #region Gameplay
        private void OnEnableGameplay()
        {
            ShowTutorialsToggle.OnUIChanged += OnShowTutorialsToggleChanged;            
            _settingsManager.OnShowTutorialsChanged += OnShowTutorialsChanged;         
            // Initial pull copies the manager's current value into the toggle without raising the
            // toggle's own change event.
            OnShowTutorialsChanged();
        }
        
        private void OnShowTutorialsChanged()
        {
            // SetIsOnWithoutNotify keeps this push from raising the toggle's change event, so
            // syncing from the manager is not treated as a user edit.
            ShowTutorialsToggle.GetUIObject().SetIsOnWithoutNotify(_settingsManager.ShowTutorials);
        }
        
        private void OnShowTutorialsToggleChanged()
        {
            madeChanges = true;
            // SetShowTutorials raises OnShowTutorialsChanged, which silently re-applies the same
            // value to the toggle.
            _settingsManager.SetShowTutorials(ShowTutorialsToggle.GetValue());
            PDSound();
        }
        #endregion

        #region  Audio
        private void OnEnableAudio()
        {
            // The four volume sliders follow one pattern: subscribe to the slider, subscribe to
            // the manager, then pull the current value.
            MasterSlider.OnUIChanged += OnMasterSliderChanged;
            _settingsManager.OnMasterVolumeChanged += OnMasterVolumeChanged;
            OnMasterVolumeChanged();
            
            BGMSlider.OnUIChanged += OnBGMSliderChanged;
            _settingsManager.OnBGMVolumeChanged += OnBGMVolumeChanged;
            OnBGMVolumeChanged();
            
            SFXSlider.OnUIChanged += OnSFXSliderChanged;
            _settingsManager.OnSFXVolumeChanged += OnSFXVolumeChanged;
            OnSFXVolumeChanged();

            VoiceSlider.OnUIChanged += OnVoiceSliderChanged;
            _settingsManager.OnVoiceVolumeChanged += OnVoiceVolumeChanged;
            OnVoiceVolumeChanged();
        }
        
        
        private void OnMasterVolumeChanged()
        {
            // The slider holds the linear value (0.7 by default), not the decibel value the
            // manager sends to the mixer.
            MasterSlider.GetUIObject().SetValueWithoutNotify(_settingsManager.MasterVolume);
        }
        
        private void OnMasterSliderChanged()
        {
            madeChanges = true;
            // SetMixerMasterVolume converts to decibels for the mixer and stores the linear value,
            // which OnMasterVolumeChanged copies back to the slider.
            _settingsManager.SetMixerMasterVolume(MasterSlider.GetValue());
            PDSound();
        }
        
        private void OnBGMVolumeChanged()
        {
            BGMSlider.GetUIObject().SetValueWithoutNotify(_settingsManager.BGMVolume);
        }
        
        private void OnBGMSliderChanged()
        {
            madeChanges = true;
            _settingsManager.SetMixerBGMVolume(BGMSlider.GetValue());
            PDSound();
        }

        private void OnSFXVolumeChanged()
        {
            SFXSlider.GetUIObject().SetValueWithoutNotify(_settingsManager.SFXVolume);
        }

        private void OnSFXSliderChanged()
        {
            madeChanges = true;
            _settingsManager.SetMixerSFXVolume(SFXSlider.GetValue());
            PDSound();
        }
      
        private void OnVoiceVolumeChanged()
        {
            VoiceSlider.GetUIObject().SetValueWithoutNotify(_settingsManager.VoiceVolume);
        }

        private void OnVoiceSliderChanged()
        {
            madeChanges = true;
            _settingsManager.SetMixerVOICEVolume(VoiceSlider.GetValue());
            PDSound();
        }
        #endregion

        #region  Graphics
        private void OnEnableGraphics()
        {
            #region FullScreenMode
            // Index order must match SettingsManager.GetFullscreenModeEnumFromInt (0 exclusive, 1
            // FullScreenWindow, 2 windowed), because the selected index is what gets stored as
            // FullScreenMode.
            var fsModes = new[] { "Exclusive fullscreen", "Borderless fullscreen", "Windowed" };
            // Cleared first because OnEnableGraphics runs on every enable; without this, each
            // reopening would append another copy of the list.
            FullScreenModeDropdown.GetUIObject().ClearOptions();
            FullScreenModeDropdown.GetUIObject().AddOptions(
                fsModes
                .Select(e => new TMP_Dropdown.OptionData(e))
                .ToList()
            );
            FullScreenModeDropdown.OnUIChanged += OnFullScreenModeDropdownChanged;
            _settingsManager.OnFullScreenModeChanged += OnFullScreenModeChanged;
            // The pull has to come after the options exist, since SetValueWithoutNotify selects by
            // index.
            OnFullScreenModeChanged();
            #endregion
            
            #region CursorLock
            LockCursorToggle.OnUIChanged += OnLockCursorToggleChanged;
            _settingsManager.OnLockCursorChanged += OnLockCursorChanged;
            OnLockCursorChanged();
            #endregion

            #region ResolutionHeight
            // Built from what the display reports at enable time; later code recovers width and
            // height from the option labels, not from this list.
            var supportedRes = Screen.resolutions.ToList();
            supportedRes = supportedRes.Distinct().ToList();

            ResolutionsDropdown.GetUIObject().ClearOptions();
            // The "W x H" label format from ResolutionToString is parsed back in
            // OnResolutionDropdownChanged and matched in GetResolutionIntFromResolution, so all
            // three must agree.
            ResolutionsDropdown.GetUIObject().AddOptions(
                supportedRes
                .Select(e => new TMP_Dropdown.OptionData(ResolutionToString(e)))
                .ToList()
            );
            ResolutionsDropdown.OnUIChanged += OnResolutionDropdownChanged;
            _settingsManager.OnResolutionChanged += OnResolutionChanged;
            // If the stored resolution has no matching label, the dropdown shows the last entry;
            // see GetResolutionIntFromResolution.
            OnResolutionChanged();
            #endregion

            #region VSync
            VSyncToggle.OnUIChanged += OnVSyncToggleChanged;
            _settingsManager.OnVSyncChanged += OnVSyncChanged;
            OnVSyncChanged();
            #endregion
            
            #region FRAMERATE
            // Only these four rates can be picked, and OnFramerateDropdownChanged parses the label
            // text itself as the frame rate.
            var fr = new[] { 30, 60, 120, 240 };
            FramerateDropdown.GetUIObject().ClearOptions();
            FramerateDropdown.GetUIObject().AddOptions(
                fr
                .Select(e => new TMP_Dropdown.OptionData(e.ToString()))
                .ToList()
            );
            FramerateDropdown.OnUIChanged += OnFramerateDropdownChanged;
            _settingsManager.OnFramerateChanged += OnFramerateChanged;
            OnFramerateChanged();
            #endregion
        }

        private void OnLockCursorToggleChanged()
        {
            madeChanges = true;
            _settingsManager.SetLockCursor(LockCursorToggle.GetValue());
            PDSound();
        }

        private void OnLockCursorChanged()
        {
            LockCursorToggle.GetUIObject().SetIsOnWithoutNotify(_settingsManager.LockCursor);
        }
        
        
        private void OnFullScreenModeDropdownChanged()
        {
            madeChanges = true;
            // The dropdown index goes straight to the manager, which maps it to a Unity
            // FullScreenMode.
            _settingsManager.SetFullscreenMode(FullScreenModeDropdown.GetValue());
            PDSound();
        }

        private void OnFullScreenModeChanged()
        {
            FullScreenModeDropdown.GetUIObject().SetValueWithoutNotify(_settingsManager.FullScreenMode);
        }
        
        
        private void OnResolutionDropdownChanged()
        {
            // Captured before anything changes, so Cancel can restore the resolution the manager
            // held when this selection was made.
            prevResWidth = _settingsManager.ResolutionWidth;
            prevResHeight = _settingsManager.ResolutionHeight;

            // Reads the selected label and splits it on " x ": "1920 x 1080" gives ["1920",
            // "1080"], so resWidth is 1920 and resHeight is 1080.
            var current = ResolutionsDropdown.GetUIObject().options[ResolutionsDropdown.GetValue()].text;
            string[] split = current.Split(" x ", System.StringSplitOptions.None);
            int resWidth = int.Parse(split[0]);
            int resHeight = int.Parse(split[1]);
            
            // Picking the resolution already active does nothing: no apply, no dialog and no
            // change to madeChanges.
            if (resWidth != prevResWidth || resHeight != prevResHeight)
            {
                // Applied before asking, so the new size is already on screen while the dialog is
                // open.
                SetResolutionInManager(resWidth, resHeight);
                
                var popupButtons = new List<PopupDialogButtonUIData>();
                var buttonYes = new PopupDialogButtonUIData();
                buttonYes.title = "Confirm";
                // Confirm only marks the session as changed; the resolution is already applied,
                // and the file is written later in ViewStateChanged.
                buttonYes.action += () =>
                {
                    madeChanges = true;
                };
                popupButtons.Add(buttonYes);

                var buttonNo = new PopupDialogButtonUIData();
                buttonNo.title = "Cancel";
                // Cancel restores the captured size and re-selects its label, leaving madeChanges
                // as it was, so a cancelled change alone does not cause a save.
                buttonNo.action += () =>
                {
                    SetResolutionInManager(prevResWidth, prevResHeight);
                    OnResolutionChanged();
                };
                popupButtons.Add(buttonNo);
                
                // Fire-and-forget through Forget(): the handler returns at once, and the button
                // actions run whenever the dialog invokes them.
                resolutionPopupDialog.SetupAndShowAsync(
                    "Confirm resolution?",
                    "You set resolution to " + current,
                    popupButtons,
                    buttonNo
                ).Forget();
            }
        }
        
        /// <summary>
        /// Shared by the apply and revert paths; SetResolution raises OnResolutionChanged, which
        /// re-selects the matching label.
        /// </summary>
        private void SetResolutionInManager(int width, int height)
        {
            _settingsManager.SetResolution(width, height);
            PDSound();
        }
       
        
       
        private void OnResolutionChanged()
        {
            ResolutionsDropdown.GetUIObject().SetValueWithoutNotify(GetResolutionIntFromResolution(_settingsManager.ResolutionWidth, _settingsManager.ResolutionHeight));
        }

        private int GetResolutionIntFromResolution(int width, int height)
        {
            // Linear search over the labels for "W x H". With options "1280 x 720" and "1920 x
            // 1080", 1920x1080 returns 1; 2560x1440 has no label and falls through to the last
            // index, also 1.
            for (int i = 0; i < ResolutionsDropdown.GetUIObject().options.Count; i++)
            {
                if (ResolutionsDropdown.GetUIObject().options[i].text == width.ToString() + " x " + height.ToString())
                {
                    return i;
                }
            }
            // An empty option list gives -1.
            return ResolutionsDropdown.GetUIObject().options.Count - 1; 
        }
        
        private string ResolutionToString(Resolution res)
        {
            return (res.width.ToString() + " x " + res.height.ToString());
        }

       
        private void OnVSyncToggleChanged()
        {
            madeChanges = true;
            // The toggle is stored as a vSyncCount of 1 or 0, and OnVSyncChanged treats any count
            // above 0 as on.
            _settingsManager.SetVSync((VSyncToggle.GetValue() ? 1 : 0));
            PDSound();
        }
        
        private void OnVSyncChanged()
        {
            VSyncToggle.GetUIObject().SetIsOnWithoutNotify(_settingsManager.VSync > 0);
        }
       
        private void OnFramerateDropdownChanged()
        {
            madeChanges = true;
            // Parses the selected label: option 2 is "120", so 120 is passed. This works only
            // because every label is a plain integer.
            _settingsManager.SetFramerate(int.Parse(FramerateDropdown.GetUIObject().options[FramerateDropdown.GetValue()].text ));
            PDSound();
        }

        private void OnFramerateChanged()
        {
            FramerateDropdown.GetUIObject().SetValueWithoutNotify(GetFramerateIntFromFramerate(_settingsManager.Framerate));
        }
        
        private int GetFramerateIntFromFramerate(int framerate)
        {
            // Same lookup as for resolutions: a stored 144 matches no label, so "240", the last
            // option, is shown without changing the stored value.
            for (int i = 0; i < FramerateDropdown.GetUIObject().options.Count; i++)
            {
                if (FramerateDropdown.GetUIObject().options[i].text == framerate.ToString() )
                {
                    return i;
                }
            }
            return FramerateDropdown.GetUIObject().options.Count - 1; 
        }
        #endregion
    }
}
