// Replacement for Zenject, which NuGet does not serve: [Inject] on fields and methods,
// IInitializable and ITickable, a DiContainer with the bindings that the installer makes,
// MonoInstaller, and a SceneContext that runs its installers, injects the scene's MonoBehaviours
// and calls Initialize on what was bound.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Zenject
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Method)]
    public sealed class InjectAttribute : Attribute
    {
    }

    public interface IInitializable
    {
        void Initialize();
    }

    public interface ITickable
    {
        void Tick();
    }

    public class DiContainer
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private readonly List<(Type Contract, ScopeBinder Binding)> _bindings = new List<(Type, ScopeBinder)>();

        public void BindInstance<T>(T instance) => _bindings.Add((typeof(T), new ScopeBinder { Instance = instance }));

        public ScopeBinder Bind<T>() => Add(typeof(T));

        public ScopeBinder BindInterfacesAndSelfTo<T>() => Add(typeof(T), typeof(T).GetInterfaces());

        public T Resolve<T>() => (T)Resolve(typeof(T));

        public IEnumerable<T> ResolveAll<T>() =>
            _bindings.Where(e => e.Contract == typeof(T)).Select(e => (T)e.Binding.GetInstance(this)).ToList();

        /// <summary>
        /// Fills the [Inject] fields and calls the [Inject] methods, down to the base classes.
        /// </summary>
        public void Inject(object target)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (var field in type.GetFields(Members).Where(e => e.IsDefined(typeof(InjectAttribute))))
                    field.SetValue(target, Resolve(field.FieldType));
                foreach (var method in type.GetMethods(Members).Where(e => e.IsDefined(typeof(InjectAttribute))))
                    method.Invoke(target, method.GetParameters().Select(e => Resolve(e.ParameterType)).ToArray());
            }
        }

        private object Resolve(Type contract)
        {
            var binding = _bindings.FirstOrDefault(e => e.Contract == contract).Binding
                          ?? throw new InvalidOperationException("Unable to resolve " + contract);
            return binding.GetInstance(this);
        }

        private ScopeBinder Add(Type concrete, params Type[] interfaces)
        {
            var binding = new ScopeBinder { Concrete = concrete };
            foreach (var contract in interfaces.Prepend(concrete))
                _bindings.Add((contract, binding));
            return binding;
        }
    }

    /// <summary>
    /// A binding: a new instance for each resolve, unless AsSingle makes it one for all.
    /// </summary>
    public class ScopeBinder
    {
        internal Type Concrete;
        internal object Instance;
        private bool _single;

        public void AsSingle() => _single = true;

        internal object GetInstance(DiContainer container)
        {
            if (Instance != null)
                return Instance;
            var instance = Activator.CreateInstance(Concrete);
            // Kept before injecting, so that a binding that needs itself back gets this instance.
            if (_single)
                Instance = instance;
            container.Inject(instance);
            return instance;
        }
    }

    public abstract class MonoInstaller : MonoBehaviour
    {
        protected internal DiContainer Container { get; internal set; }

        public abstract void InstallBindings();
    }

    public class SceneContext : MonoBehaviour
    {
        public readonly List<MonoInstaller> Installers = new List<MonoInstaller>();

        public DiContainer Container { get; } = new DiContainer();

        public void Run()
        {
            foreach (var installer in Installers)
            {
                installer.Container = Container;
                installer.InstallBindings();
            }

            // Inactive objects are injected too.
            foreach (var behaviour in GameObject.Live.ToArray().SelectMany(e => e.GetComponents<MonoBehaviour>()))
                Container.Inject(behaviour);
            foreach (var initializable in Container.ResolveAll<IInitializable>())
                initializable.Initialize();
        }
    }
}
