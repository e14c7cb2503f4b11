/*
 * Reads and writes robot configuration for lattice positions, gripper coordinates and labware
 * records, all through static data-access classes. Every lattice and gripper query is scoped by
 * the software_information_id that GetAvailableSoftwareInformation resolves once and caches in a
 * static field, so that method runs before each lookup or insert. The update methods find an
 * existing row and either update it or add a new one, and count success as an affected-row result
 * above zero. Each method catches any exception, logs it under a resource message and returns null
 * or false instead of throwing.
 */
using DataRWDalDrive.DB;
using DataRWDalDrive.Model;
using DriverLibrary;
using System;
using System.Collections.Generic;

namespace DriverManager
{
    /// <summary>
    /// 数据库访问静态类
    /// </summary>
    public class DBAccessor
    {
        /// <summary>
        /// Cached after the first resolution and shared by every method here; nothing in this class
        /// clears it, so later changes to the stored record are not picked up while the process
        /// runs.
        /// </summary>
        private static SoftwareInformation softwareInformation;

        /// <summary>
        /// 获取可用从数据库获取对应的版本信息
        /// </summary>
        /// <returns></returns>
        public static SoftwareInformation GetAvailableSoftwareInformation()
        {
            try
            {
                // The database is queried only while the cache is empty; if the query throws, the
                // field stays null and the next call tries again.
                if (softwareInformation == null)
                {
                    softwareInformation = SoftwareInformationDB.Get(1);
                    //防止多机配置错版本号提供默认版本
                    if (softwareInformation == null)
                    {
                        // When no record with key 1 exists, a fallback object with a fixed id and
                        // device number is cached, so later calls return it without querying
                        // again.
                        softwareInformation = new SoftwareInformation();
                        softwareInformation.software_information_id = "60329b09f8a24dcf8d91f65253788fc3";
                        softwareInformation.software_device_number = "90323001";
                    }
                }
                return softwareInformation;
            }
            catch (Exception e)
            {
                LogHelper.Error(LogLibResource.ObtainingverionNumber, e);
                // The methods below read software_information_id from this result directly, so a
                // null here makes them throw inside their own try blocks and return their failure
                // value.
                return null;
            }
        }



        /// <summary>
        /// 更新晶格点数
        /// </summary>
        public static bool UpdataLatticePoint(string region, Point3D po, Point3D px, Point3D py, int armId, bool isReverseX, bool isReverseY, float marginX = 14.4f, float marginY = 11.25f)
        {
            int res = 0;
            try
            {
                // Loads all lattices for the current software id and takes the first whose
                // lattice_num and arm id both match, or null if none do.
                Lattice lattice = LatticeDB.Get(GetAvailableSoftwareInformation().software_information_id).Find(delegate (Lattice item)
                {
                    return item.lattice_num == region && item.device_arm_id == armId;
                });

                if (lattice != null)
                {
                    // The stored origin is po shifted by the margin, which is subtracted normally
                    // and added when the axis is reversed: po.X = 100 with marginX 14.4 gives
                    // 85.6, or 114.4 with isReverseX.
                    lattice.lattice_X = Convert.ToDouble(po.X - (isReverseX ? -1 : 1) * marginX);
                    lattice.lattice_Y = Convert.ToDouble(po.Y - (isReverseY ? -1 : 1) * marginY);
                    lattice.lattice_Z = Convert.ToDouble(po.Z);
                    res = LatticeDB.Update(lattice);
                }
                else
                {
                    // A new lattice gets the same offset coordinates plus fixed size values and
                    // zeroed fields; its id is the current maximum plus one.
                    lattice = new Lattice
                    {
                        lattice_X = Convert.ToDouble(po.X - (isReverseX ? -1 : 1) * marginX),
                        lattice_Y = Convert.ToDouble(po.Y - (isReverseY ? -1 : 1) * marginY),
                        lattice_Z = Convert.ToDouble(po.Z),
                        device_arm_id = armId,
                        lattice_num = region,
                        software_information_id = GetAvailableSoftwareInformation().software_information_id,
                        lattice_length = 130,
                        lattice_width = 290,
                        lattice_height = 0,
                        lattice_lp_X = 0,
                        lattice_lp_Y = 0,
                        lattice_lp_Z = 0,
                        lattice_id = LatticeDB.GetMaxID() + 1,
                        lattice_ch = 0,
                        is_trash = 0,
                        gripper_over_rotational = 0,
                        gripper_rotational = 0
                    };
                    res = LatticeDB.Add(lattice);
                }
                // Update and Add both return an affected-row count, so any positive value counts
                // as success.
                return res > 0;
            }
            catch (Exception e)
            {
                LogHelper.Error(LogLibResource.AddOrUpdateLatticeInfo, e);
                return false;
            }
        }



        /// <summary>
        /// 更新晶格坐标，（默认）
        /// </summary>
        public static bool UpdataLatticePoint(string region, Point3D po, Point3D px, Point3D py, int armId)
        {
            int res = 0;
            try
            {
                // Uses the same lookup as the overload above, but this overload stores po
                // unshifted and never inserts a row.
                Lattice lattice = LatticeDB.Get(GetAvailableSoftwareInformation().software_information_id).Find(delegate (Lattice item)
                {
                    return item.lattice_num == region && item.device_arm_id == armId;
                });

                if (lattice != null)
                {
                    //此处坐标新规则是机器人原点放在版面左上角，每个盘子偏移量相同
                    lattice.lattice_X = Convert.ToDouble(po.X);
                    lattice.lattice_Y = Convert.ToDouble(po.Y);
                    lattice.lattice_Z = Convert.ToDouble(po.Z);
                    res = LatticeDB.Update(lattice);
                }
                else
                {
                    // With no matching lattice nothing is written; the result is true only when
                    // region is the empty string and false otherwise.
                    return region == "";
                }
                return res > 0;
            }
            catch (Exception e)
            {
                LogHelper.Error(LogLibResource.AddOrUpdateLatticeInfo, e);
                return false;
            }
        }


        /// <summary>
        /// 更新机器手坐标
        /// </summary>
        public static bool UpdataGripperPoint(string region, Point3D point, int armId, int direction, int areaId = 0, string areaName = "默认点位", bool isReverseX = false, bool isReverseY = false, float marginX = 0, float marginY = 0)
        {

            try
            {
                int res = 0;
                // One record is fetched for the combination of software id, arm, region, gripper
                // direction and area id.
                GripperCoordinate gripperCoordinate = GripperCoordinateDB.Get(GetAvailableSoftwareInformation().software_information_id, armId, region, direction, areaId);
                if (gripperCoordinate == null)
                {
                    // marginX and marginY default to zero, so unless margins are passed the point
                    // is stored as given; rotation and the aviod offsets are copied from the point
                    // unchanged. The new id is the current maximum plus one.
                    gripperCoordinate = new GripperCoordinate
                    {
                        gripper_lattice_id = GripperCoordinateDB.GetMaxID() + 1,
                        software_information_id = GetAvailableSoftwareInformation().software_information_id,
                        device_arm_id = armId,
                        lattice_X = point.X - (isReverseX ? -1 : 1) * marginX,
                        lattice_Y = point.Y - (isReverseY ? -1 : 1) * marginY,
                        lattice_Z = point.Z,
                        gripper_rotational = point.R,
                        gripper_model = direction,
                        lattice_num = region,
                        aviod_offset_X = point.AviodOffsetX,
                        aviod_offset_Y = point.AviodOffsetY,
                        aviod_offset_Z = point.AviodOffsetZ,
                        aviod_offset_rotational = point.AviodOffsetR,
                        area_id = areaId,
                        area_name = areaName
                    };
                    res = GripperCoordinateDB.Add(gripperCoordinate);
                }
                else
                {
                    // An update rewrites only position, rotation and the aviod offsets; direction,
                    // region, area id and area name keep their stored values, so areaName takes
                    // effect only when a record is created.
                    gripperCoordinate.lattice_X = point.X - (isReverseX ? -1 : 1) * marginX;
                    gripperCoordinate.lattice_Y = point.Y - (isReverseY ? -1 : 1) * marginY;
                    gripperCoordinate.lattice_Z = point.Z;
                    gripperCoordinate.gripper_rotational = point.R;
                    gripperCoordinate.aviod_offset_X = point.AviodOffsetX;
                    gripperCoordinate.aviod_offset_Y = point.AviodOffsetY;
                    gripperCoordinate.aviod_offset_Z = point.AviodOffsetZ;
                    gripperCoordinate.aviod_offset_rotational = point.AviodOffsetR;
                    res = GripperCoordinateDB.Update(gripperCoordinate);
                }
                return res > 0;

            }
            catch (Exception e)
            {
                LogHelper.Error(LogLibResource.UpdateLocationCoordinator, e);
                return false;
            }
        }


        /// <summary>
        /// 获取所有晶格信息
        /// </summary>
        public static List<Lattice> GetLattices()
        {
            try
            {
                // Returns every lattice row for the current software id, unfiltered; on failure it
                // returns null, which callers must tell apart from an empty list.
                List<Lattice> list = LatticeDB.Get(GetAvailableSoftwareInformation().software_information_id);
                return list;
            }
            catch (Exception e)
            {
                LogHelper.Error(LogLibResource.QueryLatticeTable, e);
                return null;
            }
        }



        /// <summary>
        /// 加载lwds
        /// </summary>
        public static List<Labware> GetLabwares(int isDefaultType, string labwareId = "", string labwaretype = "", int wellcount = 0)
        {
            try
            {
                // Labwares are loaded from the whole table and filtered in memory. All three
                // conditions must match exactly, so a call that passes only isDefaultType matches
                // only rows whose id and type equal the default arguments.
                List<Labware> list = LabwareDB.Get().FindAll(delegate (Labware labware)
                {
                    return labware.is_default_type == isDefaultType && labware.labware_id == labwareId && labware.labware_type == labwaretype;
                });
                return list;
            }
            catch (Exception e)
            {
                LogHelper.Error(LogLibResource.SelectBoardTable, e);
                return null;
            }

        }
    }
}
