// Stand-in for the directory server: the containers and their computers come from
// ActiveDirectory.xml in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace QuabeNix
{
    public static class DirectoryServer
    {
        /// <summary>
        /// The names of the computers in the container, read from
        /// &lt;Directory&gt;&lt;Container Path=".."&gt;&lt;Computer Name=".."/&gt;&lt;/Container&gt;&lt;/Directory&gt;;
        /// a file that can't be read throws.
        /// </summary>
        public static List<string> GetComputerNames(string containerPath) =>
            XElement.Load(Path.Combine(AppInfo.Entry.ProductCommonAppDataFolder, "ActiveDirectory.xml")).Elements("Container")
                .Where(container => string.Equals((string)container.Attribute("Path"), containerPath, StringComparison.OrdinalIgnoreCase))
                .Elements("Computer").Select(computer => (string)computer.Attribute("Name")).ToList();
    }
}
