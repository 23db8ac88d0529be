// The host's part, which in the game the Unity editor, the player and Zenject do: the module's
// assets as the editor loads them, the scene as the player loads it, and the scene's context run
// over it with the module's installer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Architecture;
using Newtonsoft.Json.Linq;
using Serialization;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Zenject;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// One loaded scene. Loading another destroys the one before, as Unity's LoadScene does.
    /// </summary>
    public class GameWorld
    {
        /// <summary>
        /// The world built last; each new GameWorld unloads it before building its own objects, so
        /// the previous world's roots are destroyed first.
        /// </summary>
        private static GameWorld _loaded;
        /// <summary>
        /// Every root that Root made, including entities that AddEntity adds after construction;
        /// Unload destroys these, and objects made by Child are not listed, so they are reached
        /// only through their root.
        /// </summary>
        private readonly List<GameObject> _roots = new List<GameObject>();

        public readonly DiContainer Container;
        public readonly AudioMixer Mixer = new AudioMixer();
        public readonly AudioSource Sfx;
        public readonly PlayerScore Score;
        public readonly OptionsPanelUI OptionsPanel;
        public readonly Slider MasterSlider;
        public readonly TMP_Dropdown ResolutionsDropdown;
        public readonly PopupDialogUI Popup;
        public readonly Transform PopupButtons;

        public GameWorld(string persistentDataPath)
        {
            _loaded?.Unload();
            _loaded = this;
            // Set before any asset or the context is made: Program reads the settings back from
            // this folder plus settings/globalSettings.json, which matches the settings plan's
            // path modifier, its name and the json extension.
            Application.persistentDataPath = persistentDataPath;
            Application.version = "1.0";
            // Two entries, set before the context runs, so the managers that Run initializes
            // already see them.
            Screen.resolutions = new[]
            {
                new Resolution { width = 1280, height = 720 },
                new Resolution { width = 1920, height = 1080 },
            };

            // The assets.
            var json = ScriptableObject.CreateInstance<JsonStrategy>();
            // The one file strategy that every plan below shares; its extension completes the file
            // names, as in globalSettings.json.
            json.Extension = "json";
            var serializationOptions = ScriptableObject.CreateInstance<SerializationOptions>();
            // The only serialization plan, named globalSettings and kept under settings.
            serializationOptions.SerializationPlans = new List<SerializationPlan> { Plan(json, "globalSettings", "settings") };
            var savingOptions = ScriptableObject.CreateInstance<SavingOptions>();
            savingOptions.SerializationOptions = serializationOptions;
            // One saving strategy per name of the SaveType enum; a name such as MANUAL gets a plan
            // named MANUAL whose files go under saves/manual. Every strategy collects entities
            // tagged game, which is the tag AddEntity gives the player above.
            savingOptions.SavingStrategies = Enum.GetNames(typeof(SaveType)).Select(type => new SavingStrategy
            {
                SavingStrategyName = type,
                serializationStrategy = Plan(json, type, "saves/" + type.ToLowerInvariant()),
                CollectorTag = "game",
            }).ToList();

            // The scene.
            Score = AddEntity("player", "game");
            var audio = Root("AudioManager");
            // AudioManager is given this source, and PlaySFXAsync only calls PlayOneShot on it, so
            // every clip it plays is added to Sfx.PlayedClips, which Program prints.
            Sfx = audio.AddComponent<AudioSource>();
            // The clip list holds a single clip named click1; PlaySFXAsync looks clips up by name,
            // so any other name finds no clip.
            var audioManager = Serialized(audio.AddComponent<AudioManager>(), ("_sfxSource", Sfx),
                ("_sfxClips", new List<AudioClip> { AudioClip.Create("click1", 4410, 1, 44100, false) }));

            var dialog = Root("PopupDialog");
            // The dialog starts hidden, and it is built before the options panel, which takes it
            // as resolutionPopupDialog.
            dialog.SetActive(false);
            // Prefabs are assets: under an inactive root, no search of the scene finds them.
            var prefabs = Root("Prefabs");
            prefabs.SetActive(false);
            // The button prefab that the dialog receives as buttonPrefab; it sits under the
            // inactive Prefabs root rather than inside the dialog.
            var button = Child(prefabs, "PopupDialogButton");
            Serialized(button.AddComponent<PopupDialogButtonUI>(), ("titleTMP", Text(button, "Title")), ("subTextTMP", Text(button, "SubText")));
            PopupButtons = Child(dialog, "Buttons").transform;
            // The dialog gets its own ViewMono, and its title and description texts are children
            // of the dialog's GameObject.
            Popup = Serialized(dialog.AddComponent<PopupDialogUI>(), ("_viewMono", dialog.AddComponent<ViewMono>()),
                ("titleTMP", Text(dialog, "Title")), ("descTMP", Text(dialog, "Description")),
                ("buttonPrefab", button), ("buttonPanel", PopupButtons.gameObject));

            var panel = Root("OptionsPanel");
            // Hidden until Program calls OpenWithAnimation on the panel's ViewMono, which
            // activates the GameObject.
            panel.SetActive(false);
            OptionsPanel = panel.AddComponent<OptionsPanelUI>();
            // ViewMono is assigned directly; every other field of the panel is filled by name
            // below.
            OptionsPanel.ViewMono = panel.AddComponent<ViewMono>();
            // Kept in locals because the same instances are both passed to the panel and exposed
            // as MasterSlider and ResolutionsDropdown.
            var master = Control<OptionsSliderUI, Slider, float>(panel, "Master");
            var resolutions = Control<OptionsDropdownUI, TMP_Dropdown, int>(panel, "Resolutions");
            // Each name must match a field of OptionsPanelUI or one of its base classes; the panel
            // gets ten controls and the popup dialog.
            Serialized(OptionsPanel,
                ("ShowTutorialsToggle", Control<OptionsToggleUI, Toggle, bool>(panel, "ShowTutorials")),
                ("MasterSlider", master),
                ("BGMSlider", Control<OptionsSliderUI, Slider, float>(panel, "BGM")),
                ("SFXSlider", Control<OptionsSliderUI, Slider, float>(panel, "SFX")),
                ("VoiceSlider", Control<OptionsSliderUI, Slider, float>(panel, "Voice")),
                ("FullScreenModeDropdown", Control<OptionsDropdownUI, TMP_Dropdown, int>(panel, "FullScreenMode")),
                ("LockCursorToggle", Control<OptionsToggleUI, Toggle, bool>(panel, "LockCursor")),
                ("ResolutionsDropdown", resolutions),
                ("resolutionPopupDialog", Popup),
                ("VSyncToggle", Control<OptionsToggleUI, Toggle, bool>(panel, "VSync")),
                ("FramerateDropdown", Control<OptionsDropdownUI, TMP_Dropdown, int>(panel, "Framerate")));
            MasterSlider = master.GetUIObject();
            ResolutionsDropdown = resolutions.GetUIObject();

            // Zenject's part.
            var installer = Serialized(Root("SceneContext").AddComponent<SerializationInstaller>(),
                ("_savingOptions", savingOptions), ("_serializationOptions", serializationOptions),
                ("_audioMixer", Mixer), ("_audioManager", audioManager));
            // The context sits on the same GameObject as its installer.
            var context = installer.gameObject.AddComponent<SceneContext>();
            // The installer must be in the list before Run, which is when the context calls its
            // InstallBindings.
            context.Installers.Add(installer);
            context.Run();
            // Program resolves the managers from this container; they are bound as single
            // instances, so they are the ones Run initialized.
            Container = context.Container;
        }

        /// <summary>
        /// An entity of the scene, saved under its identifier by the saves whose tag it has.
        /// </summary>
        public PlayerScore AddEntity(string identifier, string collectorTag)
        {
            // The entity gets its own root, so Unload destroys it with the rest of the world.
            var entity = Root(identifier).AddComponent<JsonSavableEntity>();
            entity.collectorTag = collectorTag;
            // uniqueIdentifier is a private serialized field, so it is filled by name; saves store
            // the entity's state under it.
            Serialized(entity, ("uniqueIdentifier", identifier));
            // PlayerScore on the same GameObject is the ISavable the entity captures; its state is
            // keyed by its type's full name, Example.PlayerScore.
            return entity.gameObject.AddComponent<PlayerScore>();
        }

        private void Unload()
        {
            // Destroys each root that Root recorded for this world.
            foreach (var root in _roots)
            {
                Object.Destroy(root);
            }
        }

        /// <summary>
        /// PlanName and DefaultFileName both get name, so the settings plan's file is
        /// globalSettings plus the strategy's extension.
        /// </summary>
        private static ApplicationPersistentSerializationPlan Plan(FileSerializationStrategy strategy, string name, string pathModifier)
        {
            var plan = ScriptableObject.CreateInstance<ApplicationPersistentSerializationPlan>();
            plan.PlanName = name;
            plan.DefaultFileName = name;
            plan.PathModifier = pathModifier;
            plan.FileSerializationStrategy = strategy;
            return plan;
        }

        private GameObject Root(string name)
        {
            var root = new GameObject(name);
            // Recorded so that Unload can destroy it when the next world loads.
            _roots.Add(root);
            return root;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            // Children are not recorded; they are reached only through their root.
            child.transform.parent = parent.transform;
            return child;
        }

        private static TextMeshProUGUI Text(GameObject parent, string name)
        {
            return Child(parent, name).AddComponent<TextMeshProUGUI>();
        }

        /// <summary>
        /// An options control, whose onValueChanged calls TriggerUnityUIChanged as the scene's
        /// persistent listener does.
        /// </summary>
        private static TUI Control<TUI, TControl, TValue>(GameObject panel, string name)
            where TUI : OptionsBaseUI<TControl, TValue>, new() where TControl : Selectable<TValue>, new()
        {
            // The control and its options UI share one child GameObject of the panel, named after
            // the option.
            var control = Child(panel, name).AddComponent<TControl>();
            var ui = Serialized(control.gameObject.AddComponent<TUI>(), ("UIObject", control));
            // The lambda captures ui, so every onValueChanged of this control reaches this UI's
            // TriggerUnityUIChanged; the value passed is ignored.
            control.onValueChanged.AddListener(_ => ui.TriggerUnityUIChanged());
            return ui;
        }

        /// <summary>
        /// Fills serialized fields by name, as Unity does from the scene and asset files.
        /// </summary>
        private static T Serialized<T>(T target, params (string Name, object Value)[] fields)
        {
            // Fields are set in the order given, each on the target's runtime type or the nearest
            // base class that declares it.
            foreach (var (name, value) in fields)
            {
                var type = target.GetType();
                // Public and private instance fields both count, so a private serialized field of
                // a base class is found. A name that no class in the chain declares runs type up
                // to null, and the next GetField call throws NullReferenceException.
                while (type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) == null)
                {
                    type = type.BaseType;
                }

                // The lookup is repeated on the type found; SetValue does no conversion, so the
                // value must already be assignable to the field's type, or it throws
                // ArgumentException.
                type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
            }

            return target;
        }
    }

    /// <summary>
    /// A component of the game's own that saves its state with its entity.
    /// </summary>
    public class PlayerScore : MonoBehaviour, ISavable
    {
        /// <summary>
        /// The whole state of this component: one integer.
        /// </summary>
        public int Value;

        public JToken CaptureAsJToken()
        {
            // Captured as a bare integer token, such as 42, which the entity stores under this
            // type's key.
            return Value;
        }

        public void RestoreFromJToken(JToken state)
        {
            // The token must convert to an int; loading the 42 that Program saved sets Value back
            // to 42.
            Value = state.ToObject<int>();
        }

        public void ResetState()
        {
            Value = 0;
        }
    }
}
