/*
 * Checks that DeviceManager builds one driver per entry of the unit's device XML. It also checks
 * that ComponentsManager builds its components from the unit's config file, or falls back to a
 * built-in set when there is none. The unit comes from the SoftwareInformation row, so tests that
 * change that row call ResetUnitCache and build fresh managers instead of using the shared
 * instances.
 */
using System;
using System.IO;
using System.Linq;
using DataRWDalDrive.DB;
using DriverManager.DriverLibrary;
using Xunit;

namespace DriverManager.Tests
{
    /// <summary>
    /// The two registries: the drivers of Data/&lt;unit&gt;_设备.xml and the components of Resources/&lt;unit&gt;_Config.xml.
    /// </summary>
    [Collection("Database")]
    public class RegistryTests : UnitDatabaseTest
    {
        public RegistryTests()
        {
            // The shared instances are built for the sample unit before any test changes the unit.
            _ = ComponentsManager.Instance;
        }

        [Fact]
        public void DeviceManagerBuildsEveryDriverOfTheSampleUnit()
        {
            // Maps each device name to its driver's type name. The sample unit yields 19 entries,
            // each of a different type.
            var kinds = DeviceManager.Instance.DeviceDic.ToDictionary(d => d.Key, d => d.Value.GetType().Name);
            Assert.Equal(19, kinds.Count);
            Assert.Equal("ZMotionCardBus", kinds["AxesBus"]);
            Assert.Equal("SOCONMATips", kinds["TipsMA"]);
            Assert.Equal("RMGripper", kinds["GripperRM"]);
            Assert.Equal("AAFFFU", kinds["FFU"]);
            Assert.Equal(19, kinds.Values.Distinct().Count());
        }

        [Fact]
        public void DeviceManagerSkipsAKindItDoesNotKnow()
        {
            SqliteHelper.Execute("UPDATE SoftwareInformation SET software_device_number=@p0 WHERE id=1", "T01");
            ResetUnitCache();
            string file = AppDomain.CurrentDomain.BaseDirectory + "Data/T01_设备.xml";
            File.WriteAllText(file,
                "<root><equipment_list><d device_name=\"X\" device_compoun=\"a,未知\"/><d device_name=\"S\" device_compoun=\"a,Camera支撑杆_具体Camera\"/></equipment_list></root>");
            try
            {
                var manager = new DeviceManager();
                Assert.Equal(new[] { "S" }, manager.DeviceDic.Keys.ToArray());
                // The kept device gets id 2, because its position in the list still counts the
                // skipped entry.
                Assert.Equal(2, manager.DeviceDic["S"].DeviceId);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ComponentsManagerBuildsTheConfiguredSetOrTheBuiltInOne()
        {
            var configured = ComponentsManager.Instance.ComponentDic;
            Assert.Equal(13, configured.Count);
            Assert.IsType<TipsComp>(configured["Tips_6"]);
            Assert.IsType<SupportsComp>(configured["Support_1"]);

            // No Resources/D03_X_Config.xml: the built-in D03 set.
            SqliteHelper.Execute("UPDATE SoftwareInformation SET serial_number=@p0 WHERE id=1", "X");
            ResetUnitCache();
            // Builds a fresh manager, because the shared one was built for the original serial
            // number.
            var builtIn = new ComponentsManager().ComponentDic;
            Assert.Equal(new[] { "Axes_1", "DistanceMeasurer_1", "Gripper_1", "Support_1", "Tips_1" }, builtIn.Keys.OrderBy(k => k).ToArray());
            Assert.IsType<GrippersComp>(builtIn["Gripper_1"]);
        }
    }
}
