using Architecture;
using UnityEngine;
using UnityEngine.Audio;
using Zenject;

namespace Serialization
{
    /// <summary>
    /// Scene installer of the module: binds its assets, the scene's AudioManager and its services,
    /// each as a single instance. The scene's context runs it, then calls Initialize on the
    /// SavingManager and the SettingsManager, in that order.
    /// </summary>
    public class SerializationInstaller : MonoInstaller
    {
        [SerializeField] private SavingOptions _savingOptions;
        [SerializeField] private SerializationOptions _serializationOptions;
        [SerializeField] private AudioMixer _audioMixer;
        [SerializeField] private AudioManager _audioManager;

        public override void InstallBindings()
        {
            Container.BindInstance(_savingOptions);
            Container.BindInstance(_serializationOptions);
            Container.BindInstance(_audioMixer);
            Container.BindInstance(_audioManager);
            Container.Bind<SerializationManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<SavingManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<SettingsManager>().AsSingle();
        }
    }
}
