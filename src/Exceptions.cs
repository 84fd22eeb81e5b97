/*
 * Exceptions raised when a scan target has no .NET runtime or when the installer file is missing.
 */
using System;

namespace QuabeNix.ZALVOTOInventory
{
    [Serializable]
    internal sealed class DotNetInstallerFileNotFoundException : Exception
    {
        public DotNetInstallerFileNotFoundException(string path)
            : base("The .NET installer was not found: " + path)
        {
            // The path also goes into Data, so handlers can read it without parsing the message.
            Data["Path"] = path;
        }
    }

    [Serializable]
    internal sealed class DotNetNotInstalledException : Exception
    {
        public DotNetNotInstalledException(Exception inner)
            : base(".NET is not installed on the target", inner)
        {
        }
    }
}
