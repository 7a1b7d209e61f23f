using System;
using System.IO;
using System.Reflection;

namespace Continua.Shared.Application
{
    /// <summary>
    /// Loads the add-in assemblies found in the given sub-folders of the plug-in folder into the
    /// application, so their types can be found and resolved.
    /// </summary>
    public class AddInLoader : IDisposable
    {
        private readonly string _path;
        private readonly string[] _folders;

        public AddInLoader(string path, string[] folders)
        {
            _path = path;
            _folders = folders;
        }

        public void LoadAddins()
        {
            foreach (var folder in _folders)
            {
                var folderPath = Path.Combine(_path, folder);
                if (!Directory.Exists(folderPath))
                    continue;

                foreach (var file in Directory.GetFiles(folderPath, "*.dll", SearchOption.TopDirectoryOnly))
                {
                    Assembly.LoadFrom(file);
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
