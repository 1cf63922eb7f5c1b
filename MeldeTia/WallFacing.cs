using System.Collections.Generic;

namespace MeldeTia
{
    /// <summary>
    /// Which side of a wall's centre line is the inside, per wall connection: <see cref="WallSide.Inner"/>
    /// faces a room, <see cref="WallSide.Outer"/> faces outdoors. <see cref="SideFor"/> classifies each of
    /// the two faces of a connection.
    /// </summary>
    public class WallFacing
    {
        /// <summary>Which side of a connection's travel direction faces a room.</summary>
        public struct Facing
        {
            /// <summary>True when the Plus side (+normal) is the room side.</summary>
            public bool PlusFacesRoom;

            /// <summary>True when the Minus side (−normal) is the room side.</summary>
            public bool MinusFacesRoom;
        }

        private readonly Dictionary<WallNodeConnection, Facing> _facing;
        private readonly bool _roomAware;

        /// <summary>When <paramref name="roomAware"/> is false, the Plus side is always outer and the Minus side inner.</summary>
        public WallFacing(Dictionary<WallNodeConnection, Facing> facing, bool roomAware)
        {
            this._facing = facing;
            this._roomAware = roomAware;
        }

        /// <summary>Classify one face of a connection. <c>plusSide</c> selects which of the two faces to classify.</summary>
        public WallSide SideFor(WallNodeConnection connection, bool plusSide)
        {
            // Without room data the sides are fixed by travel direction alone.
            if (!this._roomAware)
            {
                return plusSide ? WallSide.Outer : WallSide.Inner;
            }
            // A connection missing from the map has both sides outer; a wall between two rooms can
            // have both sides inner.
            return this._facing.TryGetValue(connection, out Facing f) && (plusSide ? f.PlusFacesRoom : f.MinusFacesRoom)
                ? WallSide.Inner
                : WallSide.Outer;
        }
    }
}
