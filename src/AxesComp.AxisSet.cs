/*
 * Maps an arm number to an ordered set of axis names. The layout is chosen from the installed
 * software's name and version, read from a data-access query. GetAxisSet reads that record once
 * and derives a pre-1.2.5 flag through IsVersionBefore. It then branches on the arm id, adding
 * axis names one by one into a new AxisSet. Arms 1 and 2 share identical layouts, and an arm
 * number with no branch yields null.
 */
using System;
using System.Linq;
using DriverLibrary;
using log4net;

using System.Net.Sockets;
using System.Runtime.CompilerServices;

using System.Windows;

namespace DriverManager
{
    public partial class AxesComp : ComponentBase, IDisposable
    {
        #region Methods 機械手动作

        /// <summary>
        /// Every call builds a new AxisSet, so callers never share an instance. Axis names are
        /// added in a fixed order for each arm and software variant. Any arm number other than 1 to
        /// 5 skips every branch and returns null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AxisSet GetAxisSet(int armId)
        {
            // The name and version on this record drive every software-dependent choice below.
            var apr = new DataRWDalDrive.Access.SoftwareInformationAccess().QueryBy();
            AxisSet aset = null;
            // The version is compared numerically when it parses as a version, so "1.10.0" counts
            // as newer than "1.2.5". Only arm 3 reads this flag.
            bool isPre125 = apr.SoftwareName.Contains("ProcessRobot_SW") && IsVersionBefore(apr.SoftwareVersion, "1.2.5");
            // Both the name and the version substring must match to get the alternate ordering;
            // anything else falls to the default order. The two orders hold the same eight axes,
            // only arranged differently.
            if (armId == 2)
            {
                if (apr.SoftwareName.Contains("BM.BufferRobot") && apr.SoftwareVersion.Contains("V2.3.0.9"))
                {
                    aset = new AxisSet();
                    aset.Add(AxisType.ThetaDeg.ToString());
                    aset.Add(AxisType.Radial.ToString());
                    aset.Add(AxisType.Z.ToString());
                    aset.Add(AxisType.R.ToString());
                    aset.Add(AxisType.Rho.ToString());
                    aset.Add(AxisType.Omega2.ToString());
                    aset.Add(AxisType.Phi.ToString());
                    aset.Add(AxisType.FrogLeg.ToString());
                }
                else
                {
                    aset = new AxisSet();
                    aset.Add(AxisType.ThetaDeg.ToString());
                    aset.Add(AxisType.FrogLeg.ToString());
                    aset.Add(AxisType.Rho.ToString());
                    aset.Add(AxisType.Phi.ToString());
                    aset.Add(AxisType.Z.ToString());
                    aset.Add(AxisType.Omega2.ToString());
                    aset.Add(AxisType.R.ToString());
                    aset.Add(AxisType.Radial.ToString());
                }
            }
            else if (armId == 3)
            {
                // Older process software gets only the first five axes. Newer or unrecognised
                // builds get five more appended, Omega2, R2, Radial2, ThetaDeg and ThetaDeg2, for
                // ten in all.
                if (isPre125)
                {
                    aset = new AxisSet();
                    aset.Add(AxisType.Z.ToString());
                    aset.Add(AxisType.Radial.ToString());
                    aset.Add(AxisType.ThetaMS.ToString());
                    aset.Add(AxisType.R.ToString());
                    aset.Add(AxisType.ElevLift.ToString());
                }
                else
                {
                    aset = new AxisSet();
                    aset.Add(AxisType.Z.ToString());
                    aset.Add(AxisType.Radial.ToString());
                    aset.Add(AxisType.ThetaMS.ToString());
                    aset.Add(AxisType.R.ToString());
                    aset.Add(AxisType.ElevLift.ToString());
                    aset.Add(AxisType.Omega2.ToString());
                    aset.Add(AxisType.R2.ToString());
                    aset.Add(AxisType.Radial2.ToString());
                    aset.Add(AxisType.ThetaDeg.ToString());
                    aset.Add(AxisType.ThetaDeg2.ToString());
                }
            }
            else if (armId == 4)
            {
                // Arm 4 has one six-axis layout whatever the software record says: Z, FrogLeg and
                // ThetaDeg, each followed by its second counterpart.
                aset = new AxisSet();
                aset.Add(AxisType.Z.ToString());
                aset.Add(AxisType.Z2.ToString());
                aset.Add(AxisType.FrogLeg.ToString());
                aset.Add(AxisType.FrogLeg2.ToString());
                aset.Add(AxisType.ThetaDeg.ToString());
                aset.Add(AxisType.ThetaDeg2.ToString());
            }
            else if (armId == 5)
            {
                aset = new AxisSet();
                aset.Add(AxisType.Radial.ToString());
                aset.Add(AxisType.R.ToString());
                aset.Add(AxisType.Theta.ToString());
                aset.Add(AxisType.ThetaDeg.ToString());
                aset.Add(AxisType.FrogLeg.ToString());
                bool addZ;
                // Z is appended only when the software name lacks the marker string. With the
                // marker, the text "false" parses to false and the add is skipped. Without it,
                // "true" parses, and Z becomes the sixth axis.
                if (bool.TryParse(apr.SoftwareName.Contains("3Axis_base.Bugfix2345-20170831") ? "false" : "true", out addZ) && addZ)
                {
                    aset.Add(AxisType.Z.ToString());
                }
            }
            else if (armId == 1)
            {
                // Same test and same two layouts as arm 2.
                if (apr.SoftwareName.Contains("BM.BufferRobot") && apr.SoftwareVersion.Contains("V2.3.0.9"))
                {
                    aset = new AxisSet();
                    aset.Add(AxisType.ThetaDeg.ToString());
                    aset.Add(AxisType.Radial.ToString());
                    aset.Add(AxisType.Z.ToString());
                    aset.Add(AxisType.R.ToString());
                    aset.Add(AxisType.Rho.ToString());
                    aset.Add(AxisType.Omega2.ToString());
                    aset.Add(AxisType.Phi.ToString());
                    aset.Add(AxisType.FrogLeg.ToString());
                }
                else
                {
                    aset = new AxisSet();
                    aset.Add(AxisType.ThetaDeg.ToString());
                    aset.Add(AxisType.FrogLeg.ToString());
                    aset.Add(AxisType.Rho.ToString());
                    aset.Add(AxisType.Phi.ToString());
                    aset.Add(AxisType.Z.ToString());
                    aset.Add(AxisType.Omega2.ToString());
                    aset.Add(AxisType.R.ToString());
                    aset.Add(AxisType.Radial.ToString());
                }
            }

            return aset;
        }

        /// <summary>
        /// Returns true when version sorts before reference. It tries a numeric Version comparison
        /// first and falls back to a string comparison for text that does not parse.
        /// </summary>
        private static bool IsVersionBefore(string version, string reference)
        {
            Version parsed;
            if (Version.TryParse(version, out parsed))
            {
                // Unspecified components count as lower. So 1.2 and 1.2.4 are both before 1.2.5,
                // while 1.2.5 itself returns false.
                return parsed < Version.Parse(reference);
            }
            // Only a CompareTo result of exactly -1 counts as before, so equal strings return
            // false.
            return version.CompareTo(reference) == -1;
        }
        #endregion
    }
}
