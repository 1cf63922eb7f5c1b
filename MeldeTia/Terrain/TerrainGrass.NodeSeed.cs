namespace MeldeTia.Terrain
{
    public partial class TerrainGrass
    {
        /// <summary>
        /// The same for a chunk every time it is scattered, so its blades do not reshuffle when the
        /// chunk is rebuilt; neighbours and levels get unrelated seeds.
        /// </summary>
        private static int NodeSeed(TerrainChunk node)
        {
            unchecked
            {
                return (node.Level * 73856093) ^ (node.Coord.x * 19349663) ^ (node.Coord.y * 83492791);
            }
        }
    }
}
