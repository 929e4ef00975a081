using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RENDARIO.Applications.Tiling.Interfaces
{
    /// <summary>
    /// A set of tiles to acquire, passed to the tile acquisition service.
    /// </summary>
    [DataContract]
    public class TileSetDefinition
    {
        [DataMember]
        public Guid Guid { get; set; }

        /// <summary>
        /// The stage position of each tile, in acquisition order.
        /// </summary>
        [DataMember]
        public List<StagePosition> TilePositions { get; set; } = new List<StagePosition>();
    }

    [DataContract]
    public class StagePosition
    {
        public StagePosition(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        [DataMember]
        public double X { get; set; }

        [DataMember]
        public double Y { get; set; }
    }
}
