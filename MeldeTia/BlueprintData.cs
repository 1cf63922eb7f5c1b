/*
 * Serializable blueprint holding a name, a format version and one building's saved layout.
 */
using System;

namespace MeldeTia
{
    [Serializable]
    public class BlueprintData
    {
        public const int CurrentVersion = 1;

        public string name;
        public int version = CurrentVersion;
        public GameSave.BuildingData building = new GameSave.BuildingData();
    }
}
