// Replacement of the maker's QuabeNix framework: the program's registrations and the services
// they resolve to.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace QuabeNix
{
    public enum ProductCode
    {
        ZALVOTOInventory
    }

    public interface IProgramInfo
    {
        ProductCode ProductCode { get; }

        string ConsoleExecutable { get; }

        void Register<TService, TImplementation>() where TImplementation : TService;

        T Resolve<T>();
    }

    public abstract class ProgramInfo : IProgramInfo
    {
        private readonly List<KeyValuePair<Type, Type>> _registrations = new List<KeyValuePair<Type, Type>>();
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        protected static ProgramInfo Current { get; private set; }

        public static void Initialize<T>() where T : ProgramInfo, new()
        {
            Current = new T();
        }

        public abstract ProductCode ProductCode { get; }

        public abstract string ConsoleExecutable { get; }

        public void Register<TService, TImplementation>() where TImplementation : TService
        {
            lock (_registrations)
            {
                _registrations.Add(new KeyValuePair<Type, Type>(typeof(TService), typeof(TImplementation)));
            }
        }

        /// <summary>
        /// The last implementation registered for the service, created once: its static Current
        /// when it has one, else a new instance.
        /// </summary>
        public T Resolve<T>()
        {
            lock (_registrations)
            {
                var implementation = Registered(typeof(T)).LastOrDefault();
                if (implementation == null)
                {
                    throw new InvalidOperationException("Nothing registered for " + typeof(T).FullName);
                }
                if (!_instances.TryGetValue(implementation, out var instance))
                {
                    var current = implementation.GetProperty("Current", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    instance = current != null && implementation.IsAssignableFrom(current.PropertyType)
                        ? current.GetValue(null)
                        : Activator.CreateInstance(implementation, true);
                    _instances[implementation] = instance;
                }
                return (T)instance;
            }
        }

        internal List<Type> Registered(Type service)
        {
            lock (_registrations)
            {
                return _registrations.Where(item => item.Key == service).Select(item => item.Value).ToList();
            }
        }

        internal static ProgramInfo Instance => Current;
    }

    public interface IApplicationRegistrar
    {
        T Resolve<T>();

        void RegisterAssembly<T>() where T : IAssemblyRegistrar, new();
    }

    public interface IAssemblyRegistrar
    {
        void Register(IApplicationRegistrar registrar);
    }

    public static class ApplicationRegistrar
    {
        public static IApplicationRegistrar RegisterEntryAssembly<T>() where T : IAssemblyRegistrar, new()
        {
            var registrar = new Registrar();
            registrar.RegisterAssembly<T>();
            return registrar;
        }

        private sealed class Registrar : IApplicationRegistrar
        {
            public T Resolve<T>() => ProgramInfo.Instance.Resolve<T>();

            public void RegisterAssembly<T>() where T : IAssemblyRegistrar, new() => new T().Register(this);
        }
    }
}
