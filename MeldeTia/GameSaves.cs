/*
 * Locates save files (JSON files in a folder under Unity's persistent data path) and lists or
 * detects them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MeldeTia
{
    public static class GameSaves
    {
        public const string DefaultFolder = "Saves";
        public const string Extension = ".json";

        public static string DirectoryFor(string folder = DefaultFolder)
        {
            return Path.Combine(Application.persistentDataPath, folder);
        }

        public static List<string> Names(string folder = DefaultFolder)
        {
            var names = new List<string>();
            var dir = DirectoryFor(folder);
            // A missing folder yields an empty list rather than an exception.
            if (!Directory.Exists(dir))
            {
                return names;
            }

            var files = Directory.GetFiles(dir, "*" + Extension);
            // Comparing b to a sorts by last write time in descending order, so the most recently
            // written save comes first.
            Array.Sort(files, (a, b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
            foreach (var file in files)
            {
                names.Add(Path.GetFileNameWithoutExtension(file));
            }

            return names;
        }

        public static bool Any(string folder = DefaultFolder)
        {
            var dir = DirectoryFor(folder);
            // Short-circuit evaluation skips the file scan when the folder is absent.
            return Directory.Exists(dir) && Directory.GetFiles(dir, "*" + Extension).Length > 0;
        }
    }
}
