// Replacement of the maker's QuabeNix framework: small helpers for lazy values, files, temporary
// files, errors and plugins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace QuabeNix
{
    public sealed class OnDemand<T>
    {
        private readonly Lazy<T> _value;

        public OnDemand(Func<T> factory)
        {
            _value = new Lazy<T>(factory);
        }

        public T Value => _value.Value;

        public static implicit operator T(OnDemand<T> onDemand) => onDemand.Value;
    }

    public sealed class TempFolder
    {
        private TempFolder(string name)
        {
            Name = name;
            Directory.CreateDirectory(name);
        }

        public static TempFolder User => new TempFolder(Path.Combine(Path.GetTempPath(), "QuabeNix"));

        public TempFolder Process => new TempFolder(Path.Combine(Name, System.Diagnostics.Process.GetCurrentProcess().Id.ToString()));

        public string Name { get; }

        public TempFile GetTempFileName(bool deleteOnDispose)
        {
            var path = Path.Combine(Name, Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllBytes(path, new byte[0]);
            return new TempFile(path, deleteOnDispose);
        }
    }

    public sealed class TempFile : IDisposable
    {
        private readonly bool _deleteOnDispose;

        internal TempFile(string fullName, bool deleteOnDispose)
        {
            FullName = fullName;
            _deleteOnDispose = deleteOnDispose;
        }

        public string FullName { get; }

        public FileInfo Info => new FileInfo(FullName);

        public void Dispose()
        {
            if (_deleteOnDispose)
            {
                FileSystem.TryDeleteFile(FullName);
            }
        }
    }

    public static class FileSystem
    {
        public static string MakeSafeFileName(string name) =>
            string.Concat(name.Select(item => Path.GetInvalidFileNameChars().Contains(item) || item == ':' ? '_' : item));

        public static bool TryDeleteFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }
                File.Delete(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool SafeDirectoryExists(string path)
        {
            try
            {
                return Directory.Exists(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static IEnumerable<string> GetAllFiles(string folder) => Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
    }

    /// <summary>
    /// An error as the product records it: a message and the type it came from, encoded as XML
    /// text. The default value is the empty error.
    /// </summary>
    [Serializable]
    public struct Error
    {
        private Error(string type, string message)
        {
            Type = type;
            Message = message;
        }

        public static Error Empty => default(Error);

        public string Type { get; }

        public string Message { get; }

        public bool IsNotEmpty => !string.IsNullOrEmpty(Message);

        public static Error Create(Exception exception) => new Error(exception.GetType().FullName, exception.Message);

        /// <summary>
        /// Reads an encoded error; text that holds none gives the empty error.
        /// </summary>
        public static Error Create(string encoded)
        {
            try
            {
                var element = XElement.Parse(encoded.Trim());
                return element.Name == "Error" ? new Error((string)element.Attribute("Type"), element.Value) : Empty;
            }
            catch (Exception)
            {
                return Empty;
            }
        }

        public string EncodeAsString() => IsNotEmpty ? new XElement("Error", new XAttribute("Type", Type ?? ""), Message).ToString(SaveOptions.DisableFormatting) : "";

        public override string ToString() => Message ?? "";
    }

    [Serializable]
    public sealed class ErrorException : Exception
    {
        public ErrorException(Error error)
            : base(error.Message)
        {
            Error = error;
        }

        public Error Error { get; }
    }

    [Serializable]
    public sealed class AbortedException : Exception
    {
        public AbortedException()
            : base("The work was aborted because the service stopped before it finished")
        {
        }
    }

    public static class ReflectCache
    {
        internal static readonly List<Assembly> PluginAssemblies = new List<Assembly>();

        public static void IncludePluginAssembly(Assembly assembly)
        {
            lock (PluginAssemblies)
            {
                if (!PluginAssemblies.Contains(assembly))
                {
                    PluginAssemblies.Add(assembly);
                }
            }
        }
    }

    /// <summary>
    /// A class of a plugin assembly that is marked with TAttribute and implements TInterface.
    /// </summary>
    public sealed class Plugin<TAttribute, TInterface> where TAttribute : Attribute
    {
        private Plugin(TAttribute attribute, TInterface instance)
        {
            Attribute = attribute;
            Instance = instance;
        }

        public TAttribute Attribute { get; }

        public TInterface Instance { get; }

        public static IEnumerable<Plugin<TAttribute, TInterface>> GetAll()
        {
            List<Assembly> assemblies;
            lock (ReflectCache.PluginAssemblies)
            {
                assemblies = ReflectCache.PluginAssemblies.ToList();
            }
            return assemblies
                .SelectMany(assembly => assembly.GetTypes())
                .Where(type => !type.IsAbstract && typeof(TInterface).IsAssignableFrom(type))
                .Select(type => new { type, attribute = type.GetCustomAttribute<TAttribute>() })
                .Where(item => item.attribute != null)
                .Select(item => new Plugin<TAttribute, TInterface>(item.attribute, (TInterface)Activator.CreateInstance(item.type, true)))
                .ToList();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DatabaseMaintenanceTaskAttribute : Attribute
    {
        public DatabaseMaintenanceTaskAttribute(double intervalHours)
        {
            Interval = TimeSpan.FromHours(intervalHours);
        }

        public TimeSpan Interval { get; }
    }

    public interface IDatabaseMaintenanceTask
    {
        void Process();
    }
}
