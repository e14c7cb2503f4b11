namespace DriverLibrary
{
    /// <summary>
    /// A point with its rotation and the avoidance offsets taught with it.
    /// </summary>
    public class Point3D
    {
        public Point3D()
        {
        }

        public Point3D(float x, float y, float z, float r)
        {
            X = x;
            Y = y;
            Z = z;
            R = r;
        }

        public float X { get; set; }

        public float Y { get; set; }

        public float Z { get; set; }

        public float R { get; set; }

        /// <summary>Fourth axis value of a tip coordinate (the rotation).</summary>
        public float A { get => R; set => R = value; }

        /// <summary>Y bounds of a channel group (TipsComp.GetCorrectedChannelPos).</summary>
        public float Rx { get; set; }

        public float Ry { get; set; }

        public float AviodOffsetX { get; set; }

        public float AviodOffsetY { get; set; }

        public float AviodOffsetZ { get; set; }

        public float AviodOffsetR { get; set; }
    }
}
