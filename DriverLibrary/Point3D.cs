namespace DriverLibrary
{
    /// <summary>
    /// A point with its rotation and the avoidance offsets taught with it.
    /// </summary>
    public class Point3D
    {
        public float X { get; set; }

        public float Y { get; set; }

        public float Z { get; set; }

        public float R { get; set; }

        public float AviodOffsetX { get; set; }

        public float AviodOffsetY { get; set; }

        public float AviodOffsetZ { get; set; }

        public float AviodOffsetR { get; set; }
    }
}
