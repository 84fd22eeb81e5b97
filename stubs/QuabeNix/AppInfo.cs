// Replacement of the maker's QuabeNix framework: facts about the running build and its folders.
using System;
using System.IO;

namespace QuabeNix
{
    public sealed class AppInfo
    {
        private const string DataFolderVariable = "ZALVOTO_INVENTORY_DATA";

        private AppInfo()
        {
        }

#if DEBUG
        public static bool IsDebug => true;
#else
        public static bool IsDebug => false;
#endif

        public static bool IsNotDebug => !IsDebug;

        public static bool IsQAMode => false;

        public static bool IsPrivateBuild => false;

        public static AppInfo Entry { get; } = new AppInfo();

        public static AppInfo Executing { get; } = new AppInfo();

        /// <summary>
        /// The product's data folder; tests point it at a temporary folder, which other AppDomains
        /// of the process see through the environment.
        /// </summary>
        public string ProductCommonAppDataFolder
        {
            get => Environment.GetEnvironmentVariable(DataFolderVariable) ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuabeNix", "ZALVOTO Inventory");
            internal set => Environment.SetEnvironmentVariable(DataFolderVariable, value);
        }

        public string AssemblyDirectory => Path.GetDirectoryName(typeof(AppInfo).Assembly.Location);
    }
}
