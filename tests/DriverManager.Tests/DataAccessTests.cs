/*
 * Exercises DBAccessor's unit, lattice, gripper-point and labware jobs against the database that
 * UnitDatabaseTest prepares. Results are read back through DBAccessor, GripperCoordinateDB or raw
 * SQL via SqliteHelper. Tests that change the unit record call ResetUnitCache before reading
 * again, because the unit record is cached between calls. The Database collection makes these
 * tests run one at a time with the other tests that share the database.
 */
using System;
using System.IO;
using System.Linq;
using DataRWDalDrive.DB;
using DataRWDalDrive.Model;
using DriverLibrary;
using DriverManager;
using Xunit;

namespace DriverManager.Tests
{
    /// <summary>
    /// The data jobs through DBAccessor, each test on a fresh database made from the shipped schema.
    /// </summary>
    [Collection("Database")]
    public class DataAccessTests : UnitDatabaseTest
    {
        [Fact]
        public void UnitRecordIsRowOneOrTheDefault()
        {
            // Row 1 of the shipped schema is the sample unit, D03.
            Assert.Equal("D03", DBAccessor.GetAvailableSoftwareInformation().software_device_number);

            // With row 1 deleted and the cache reset, GetAvailableSoftwareInformation returns a
            // fixed default record instead of failing.
            SqliteHelper.Execute("DELETE FROM SoftwareInformation WHERE id=@p0", 1);
            ResetUnitCache();
            var unit = DBAccessor.GetAvailableSoftwareInformation();
            Assert.Equal("90323001", unit.software_device_number);
            Assert.Equal("60329b09f8a24dcf8d91f65253788fc3", unit.software_information_id);
        }

        [Fact]
        public void LatticeTeachInsertsThenUpdatesWithMargins()
        {
            var po = new Point3D { X = 100, Y = 50, Z = 7 };
            // The first teach of A1 inserts a row, and the stored values are not the raw point:
            // (100, 50) is kept as X 85.6 and Y 61.25, with length 130.
            Assert.True(DBAccessor.UpdataLatticePoint("A1", po, null, null, 1, false, true));
            var lattice = Assert.Single(DBAccessor.GetLattices());
            Assert.Equal(85.6, lattice.lattice_X, 3);
            Assert.Equal(61.25, lattice.lattice_Y, 3);
            Assert.Equal(130, lattice.lattice_length);

            // Teaching A1 again updates the same row, so there is still a single lattice. The
            // stored X 210 and Y 15 differ from the taught 200 and 20 by the trailing 10 and 5,
            // and Z is stored as taught.
            Assert.True(DBAccessor.UpdataLatticePoint("A1", new Point3D { X = 200, Y = 20, Z = 3 }, null, null, 1, true, false, 10, 5));
            lattice = Assert.Single(DBAccessor.GetLattices());
            Assert.Equal(210, lattice.lattice_X, 3);
            Assert.Equal(15, lattice.lattice_Y, 3);
            Assert.Equal(3, lattice.lattice_Z, 3);

            // A new name adds a second row, and GetLattices returns the rows in A1, A2 order.
            Assert.True(DBAccessor.UpdataLatticePoint("A2", po, null, null, 1, false, false));
            Assert.Equal(new[] { "A1", "A2" }, DBAccessor.GetLattices().Select(l => l.lattice_num));
        }

        [Fact]
        public void LatticeUpdateOnlyOverloadStoresThePointAndCreatesNothing()
        {
            // The five-argument overload only updates. It returns false for an unknown name and
            // true for an empty one, and in neither case does it add a row.
            Assert.False(DBAccessor.UpdataLatticePoint("B1", new Point3D { X = 1 }, null, null, 2));
            Assert.True(DBAccessor.UpdataLatticePoint("", new Point3D { X = 1 }, null, null, 2));
            Assert.Empty(DBAccessor.GetLattices());

            // Creates B1 first, so that the update-only overload has a row to write to.
            DBAccessor.UpdataLatticePoint("B1", new Point3D(), null, null, 2, false, false);
            // The update stores X 40 and Y 30 exactly as given, with no offsets applied.
            Assert.True(DBAccessor.UpdataLatticePoint("B1", new Point3D { X = 40, Y = 30, Z = 20 }, null, null, 2));
            var lattice = Assert.Single(DBAccessor.GetLattices());
            Assert.Equal(40, lattice.lattice_X, 3);
            Assert.Equal(30, lattice.lattice_Y, 3);
        }

        [Fact]
        public void GripperPointTeachInsertsThenUpdatesOnlyCoordinates()
        {
            var point = new Point3D { X = 10, Y = 20, Z = 30, R = 90, AviodOffsetZ = 5 };
            // The first teach inserts a row with area Area3. The stored X 12 and Y 18 are the
            // point's 10 and 20 moved by the trailing 2 and 2, while R and the avoid offset are
            // kept as given.
            Assert.True(DBAccessor.UpdataGripperPoint("P1", point, 1, 0, 3, "Area3", true, false, 2, 2));
            var unitId = DBAccessor.GetAvailableSoftwareInformation().software_information_id;
            // The row is looked up by the unit id, the 1, the name, and the 0 and 3 passed to the
            // teach.
            var stored = GripperCoordinateDB.Get(unitId, 1, "P1", 0, 3);
            Assert.Equal(12, stored.lattice_X);
            Assert.Equal(18, stored.lattice_Y);
            Assert.Equal(90, stored.gripper_rotational);
            Assert.Equal(5, stored.aviod_offset_Z);

            // Teaching the same key again changes only the coordinates: the area stays Area3 and
            // no row is added, so the max id is still 1.
            Assert.True(DBAccessor.UpdataGripperPoint("P1", new Point3D { X = 1, Y = 2, Z = 3 }, 1, 0, 3, "Other"));
            stored = GripperCoordinateDB.Get(unitId, 1, "P1", 0, 3);
            Assert.Equal(1, stored.lattice_X);
            Assert.Equal("Area3", stored.area_name);
            Assert.Equal(1, GripperCoordinateDB.GetMaxID());

            // A fourth argument of 1 instead of 0 is a different key, so a second row is inserted.
            Assert.True(DBAccessor.UpdataGripperPoint("P1", point, 1, 1));
            Assert.Equal(2, GripperCoordinateDB.GetMaxID());
        }

        [Fact]
        public void LabwareQueryMatchesAllThreeFilters()
        {
            // Each of L2 and L3 differs from L1 in one field, so each filter can be shown to
            // exclude a row.
            SqliteHelper.Execute("INSERT INTO Labware (labware_id, labware_type, is_default_type) VALUES (@p0,@p1,@p2),(@p3,@p4,@p5),(@p6,@p7,@p8)",
                "L1", "Plate96", 1, "L2", "Plate96", 0, "L3", "Tube", 1);
            // A row is returned only when the default flag, the id and the type all match.
            // Changing the flag alone, or the id alone, returns nothing.
            Assert.Equal("L1", Assert.Single(DBAccessor.GetLabwares(1, "L1", "Plate96")).labware_id);
            Assert.Empty(DBAccessor.GetLabwares(0, "L1", "Plate96"));
            Assert.Empty(DBAccessor.GetLabwares(1, "L3", "Plate96"));
        }
    }
}
