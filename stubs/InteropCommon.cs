// Replaces Torrimex.InteropCommon, a library of the maker's that is not here.
using System;
using System.IO;

namespace Torrimex.InteropCommon
{
    public static class ModuleChecker
    {
        /// <summary>
        /// Whether the file is in the application's base directory.
        /// </summary>
        public static bool Exists(string fileName)
        {
            return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName));
        }
    }
}
