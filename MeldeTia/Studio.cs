/*
 * Process-wide studio name; SetName turns null into an empty string and raises NameChanged on
 * every call, even when the name is unchanged.
 */
using System;

namespace MeldeTia
{
    public static class Studio
    {
        static string _name = string.Empty;

        public static string Name => _name;

        public static event Action<string> NameChanged;

        public static void SetName(string name)
        {
            _name = name ?? string.Empty;
            NameChanged?.Invoke(_name);
        }
    }
}
