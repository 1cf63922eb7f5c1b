/*
 * Plain holder of a stair's lower cell, publicly writable after construction.
 */
using UnityEngine;

namespace MeldeTia
{


    public class Stair
    {
        public Vector3Int LowerCell;
        public Stair(Vector3Int lowerCell)
        {
            LowerCell = lowerCell;
        }
    }
}
