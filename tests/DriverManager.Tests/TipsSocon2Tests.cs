using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AlarmCodeType = DriverLibrary.AlarmCodeType;
using HXTip = DriverLibrary.HXTip;
using TipsBase = DriverLibrary.TipsBase;
using DriverManager.DriverLibrary;
using DriverManager.HXTip_SOCON_SCM4;
using DriverManager.PrivaVia;
using SOCON.API;
using Xunit;

namespace DriverManager.Tests
{
    /// <summary>
    /// The tips jobs on the SOCON XYZ driver (Tips_3, "TipsXYZ" at 127.0.0.23, tip "T1" on channel 1)
    /// through the in-process SOCON stand-in.
    /// </summary>
    [Collection("TipsSocon2")]
    public class TipsSocon2Tests : IDisposable
    {
        private static readonly string[] T1 = { "T1" };
        private readonly TipsComp xyz = (TipsComp)ComponentsManager.Instance.ComponentDic["Tips_3"];
        private static SimHead Head => SimHead.Get("127.0.0.23");
        private static SimChannel Channel => Head.Channels[1];
        private HXTip Tip => xyz.GetTipByType("T1");

        /// <summary>
        /// xUnit disposes each test's instance, so the driver is closed and its polling is stopped
        /// after every test.
        /// </summary>
        public void Dispose()
        {
            ((SOCONXYZTips)xyz.tips).StopCheckTipStatus();
            xyz.tips.Close();
        }

        /// <summary>Connects and initialises the XYZ driver, and puts a tip on it.</summary>
        private void Connect(bool loadTip = false)
        {
            Assert.True(xyz.Initialize());
            if (loadTip)
                Assert.Equal(0, xyz.tips.LoadTip(Tip, 50f, safePos: 10f));
        }

        [Fact]
        public void InitializeConnectsAndHomeMoveEmptiesThePlunger()
        {
            Connect();
            Assert.True(xyz.Connected);
            Assert.True(xyz.Aspirate(out _, "T1", 30f));
            Assert.Equal(30f, Channel.Volume);

            Assert.True(xyz.HomeMove("T1"));
            // HomeMove returns the plunger to zero, emptying the 30 drawn.
            Assert.Equal(0f, Channel.Volume);
        }

        [Fact]
        public void LoadTipPressesATipOnAndDropTipEjectsIt()
        {
            Connect(loadTip: true);
            Assert.True(Channel.TipMounted);
            // Z, which is axis 3 of the head, ends at 40: the load depth 50 less the safe position
            // 10.
            Assert.Equal(40f, Head.Axes[3]);

            Assert.True(xyz.DropTip("T1"));
            Assert.False(Channel.TipMounted);
            // The head refuses to drop a tip it does not hold.
            Assert.False(xyz.DropTip(T1));
        }

        [Fact]
        public void AspirateAndDispenseFormsMoveThePlungerAndItsZ()
        {
            Connect();
            float z = Channel.Z;
            Assert.True(xyz.Aspirate(out _, "T1", 100f));
            Assert.True(xyz.Aspirate(out _, "T1", 50f, 80f, 100f, 100f));
            // Each form with the true flag also moves Z by 10, so the two such forms leave Z 20
            // higher.
            Assert.True(xyz.Aspirate(out _, "T1", 20f, true, 5f, 10f, 1f));
            Assert.True(xyz.Aspirate(out _, T1, new[] { 30f }));
            Assert.True(xyz.Aspirate(out _, T1, new[] { 10f }, true, 5f, 10f, 1f));
            // 100 + 50 + 20 + 30 + 10 = 210 drawn across the five forms.
            Assert.Equal(210f, Channel.Volume, 3);
            Assert.Equal(z + 20f, Channel.Z);

            Assert.True(xyz.Dispense(out _, "T1", 60f, 5f));
            Assert.True(xyz.Dispense(out _, T1, new[] { 15f }));
            Assert.True(xyz.Dispense(out _, "T1", 40f, true, 5f, 10f, 1f));
            Assert.True(xyz.Dispense(out _, T1, new[] { 20f }, true, 5f, 10f, 1f));
            // The channel holds 80 after the four dispenses, and the two true-flag forms bring Z
            // back to its start.
            Assert.Equal(80f, Channel.Volume, 3);
            Assert.Equal(z, Channel.Z);
            Assert.True(xyz.Dispense(out _, "T1", 0f, 7f, true));
            // A zero-volume dispense given 7 and true leaves exactly 7 in the channel.
            Assert.Equal(7f, Channel.Volume);
        }

        [Fact]
        public void RefusedPlungerCommandsFailWithTheirAlarmCode()
        {
            Connect();
            Assert.True(xyz.HomeMove("T1"));
            // "1:A1:1001,..." is no limit code the driver lists.
            Assert.False(xyz.Aspirate(out AlarmCodeType alarm, "T1", 5000f));
            Assert.Equal(AlarmCodeType.AxisStatusInvalid, alarm);
            // HomeMove emptied the channel and the refused aspirate drew nothing, so a dispense of
            // 10 is refused and the volume stays 0.
            Assert.False(xyz.Dispense(out _, "T1", 10f));
            Assert.Equal(0f, Channel.Volume);
            // An axis named W is refused.
            Assert.False(xyz.CheckPosIsInRange("W", 1f));
        }

        [Fact]
        public void LiquidDetectionStopsZAtTheSurfaceAndReadsItsPosition()
        {
            Connect(loadTip: true);
            Channel.LiquidSurface = 80f;
            // Z goes down until it meets the surface at 80, which lies within the 0 to 150 range.
            Assert.True(xyz.SOPALiqDet(out AlarmCodeType[] alarms, T1, 10f, 5f, new[] { 0f }, new[] { 150f }));
            Assert.Equal(80f, Channel.Z);
            Assert.Equal(0, xyz.tips.GetLiquidPos(Tip, out float pos));
            // The liquid position reads 80000 for the Z of 80.
            Assert.Equal(80000f, pos);

            Channel.LiquidSurface = 180f;
            // A surface at 180 lies past the 150 limit, so detection fails and Z stops at 150.
            Assert.False(xyz.SOPALiqDet(out alarms, T1, 10f, 5f, new[] { 0f }, new[] { 150f }));
            Assert.Equal(150f, Channel.Z);
            // The tip file turns no tip's detection on: the single-tip form refuses.
            Assert.False(xyz.SOPALiqDet(out AlarmCodeType _, "T1", 10f, 5f, 0f, 150f));
        }

        [Fact]
        public void TipCheckThresholdsSpeedsAndTipParametersGoToTheChannel()
        {
            Connect();
            // The tip file asks no mount check of the device: the tip counts as mounted.
            Assert.True(xyz.CheckTipMound("T1", out bool mounted) && mounted);
            // The first two thresholds of each call land in the channel's parameter map under this
            // head's own names.
            Assert.True(xyz.SetAspirateCheckParam("T1", true, true, false, 10, 20, 30));
            Assert.True(xyz.SetDispenseCheckParam("T1", true, true, 40, 50));
            Assert.Equal("10", Channel.Params["SetCerrParEmpty"]);
            Assert.Equal("20", Channel.Params["SetCerrParSuckPress"]);
            Assert.Equal("40", Channel.Params["SetCerrParOutputEmpty"]);
            Assert.Equal("50", Channel.Params["SetCerrParOutputPress"]);

            Assert.True(xyz.SetVelocity("T1", 5f, 6f, 7f));
            // The tip stores the speeds given to SetVelocity multiplied by ten: 5 becomes MaxSpeed
            // 50 and 6 becomes Acc 60.
            Assert.Equal(50f, Tip.AspirateParam.MaxSpeed);
            Assert.Equal(60f, Tip.DispenseParam.Acc);
            Tip.Jerk = 3;
            // SetTipParam sends the tip's Jerk to the channel as SetAxisJerk.
            Assert.Equal(0, xyz.tips.SetTipParam(Tip));
            Assert.Equal("3", Channel.Params["SetAxisJerk"]);
        }

        [Fact]
        public void GantryAxesHomeMoveAndStop()
        {
            Connect(loadTip: true);
            Assert.True(xyz.MoveAbsX("T1", 120f));
            Assert.True(xyz.MoveAbsY("T1", 60f));
            // Axes 1, 2 and 3 of the head are X, Y and Z.
            Assert.Equal(120f, Head.Axes[1]);
            Assert.Equal(60f, Head.Axes[2]);
            Assert.True(xyz.MoveAbsXY("T1", 10f, 20f));
            Assert.Equal(10f, Head.Axes[1]);
            Assert.Equal(20f, Head.Axes[2]);
            Assert.True(xyz.StopMoveX("T1") && xyz.StopMoveY("T1") && xyz.StopMoveZ("T1"));
            // The component stops Z on all tips at once, which this driver always refuses.
            Assert.False(xyz.Stop());

            Assert.True(xyz.HomeX("T1") && xyz.HomeY("T1") && xyz.HomeZ("T1"));
            Assert.Equal(0f, Head.Axes[1] + Head.Axes[2] + Head.Axes[3]);
            Assert.True(xyz.MoveAbsXY("T1", 10f, 20f));
            Assert.True(xyz.HomeAll());
            // HomeAll brings X and Y back to zero.
            Assert.Equal(0f, Head.Axes[1] + Head.Axes[2]);
        }

        [Fact]
        public void SerialPortThatDoesNotExistIsReportedAndOpenFails()
        {
            var text = new StringWriter();
            var listener = new TextWriterTraceListener(text);
            // Captures Trace output so the driver's message about the serial port can be checked.
            // The listener is removed in finally so that later tests do not write to it.
            Trace.Listeners.Add(listener);
            try
            {
                // No Device entry for this name: the serial defaults stand.
                Assert.Equal(-1, new SOCONXYZTips("NoSuchDevice").Open());
                Assert.StartsWith("串口不存在：", text.ToString());
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }
    }

    /// <summary>
    /// The tips jobs on the SOCON SCM4 head (Tips_2, "TipsMA" at 127.0.0.22: tips "T1" and "T2" on channels 1 and 2,
    /// each with its Y axis (channel + 10) and Z axis (channel + 20)) through the in-process SOCON stand-in.
    /// </summary>
    [Collection("TipsSocon2")]
    public class TipsScm4Tests : IDisposable
    {
        private static readonly string[] T1 = { "T1" };
        private static readonly string[] Both = { "T1", "T2" };
        private readonly TipsComp scm4 = (TipsComp)ComponentsManager.Instance.ComponentDic["Tips_2"];
        private static SimChannel Ch(int id) => SimHead.Get("127.0.0.22").Channels[id];

        /// <summary>Connects and initialises the head, with no tip on it.</summary>
        public TipsScm4Tests()
        {
            Assert.True(scm4.Initialize());
            Assert.True(scm4.DropTip(Both));
        }

        public void Dispose()
        {
            ((SOCONMATips)scm4.tips).StopCheckTipStatus();
            scm4.tips.Close();
            // Restores the liquid surfaces that some tests change.
            Ch(1).LiquidSurface = Ch(2).LiquidSurface = 100f;
        }

        [Fact]
        public void InitializeLoadsTheHeadAndHomeMoveEmptiesThePlungers()
        {
            Assert.True(scm4.Connected);
            Assert.Equal(new[] { 1, 2 }, scm4.TipsAll.Select(t => t.TipId));
            // Axes are listed tip by tip, with the Y axis before the Z axis.
            Assert.Equal(new[] { 11, 21, 12, 22 }, scm4.Axes.Select(a => a.AxisId));
            Assert.True(scm4.Aspirate(out _, "T1", 40f));
            Assert.True(scm4.HomeMove("T1"));
            Assert.Equal(0f, Ch(1).Volume);
            Assert.True(scm4.Aspirate(out _, Both, new[] { 10f, 20f }));
            Assert.True(scm4.HomeMove(Both));
            Assert.Equal(0f, Ch(1).Volume + Ch(2).Volume);
        }

        [Fact]
        public void LoadTipPressesTipsOnAndDropTipEjectsThem()
        {
            Assert.True(scm4.LoadTip(Both, new[] { 50f, 60f }, safePos: 10f));
            Assert.True(Ch(1).TipMounted && Ch(2).TipMounted);
            // Each Z ends at its load depth less the safe position 10, giving 40 and 50.
            Assert.Equal(new[] { 40f, 50f }, new[] { Ch(1).Z, Ch(2).Z });
            Assert.True(scm4.DropTip("T1"));
            Assert.False(Ch(1).TipMounted);
            Assert.True(scm4.DropTip(Both));
            Assert.False(Ch(2).TipMounted);
        }

        [Fact]
        public void AspirateAndDispenseFormsMoveThePlungersAndTheirZ()
        {
            float z = Ch(1).Z;
            Assert.True(scm4.Aspirate(out _, "T1", 100f));
            Assert.True(scm4.Aspirate(out _, "T1", 50f, 80f, 100f, 100f));
            Assert.True(scm4.Aspirate(out _, "T1", 20f, true, 5f, 10f, 1f));
            Assert.True(scm4.Aspirate(out _, T1, new[] { 30f }));
            Assert.True(scm4.Aspirate(out _, T1, new[] { 10f }, true, 5f, 10f, 1f));
            // Both tips with one volume: one command for the whole head.
            Assert.True(scm4.Aspirate(out _, Both, new[] { 5f, 5f }, true, 5f, 10f, 1f));
            // Channel 1 holds 100 + 50 + 20 + 30 + 10 + 5 = 215, and the three true-flag forms
            // have raised its Z by 30.
            Assert.Equal(215f, Ch(1).Volume, 3);
            Assert.Equal(z + 30f, Ch(1).Z);

            Assert.True(scm4.Dispense(out _, "T1", 60f, 5f));
            Assert.True(scm4.Dispense(out _, T1, new[] { 15f }));
            Assert.True(scm4.Dispense(out _, "T1", 40f, true, 5f, 10f, 1f));
            Assert.True(scm4.Dispense(out _, Both, new[] { 5f, 5f }, true, 5f, 10f, 1f));
            Assert.True(scm4.Dispense(out _, T1, new[] { 20f }, true, 5f, 10f, 1f));
            // Channel 2 drew 5 and gave back 5, so it ends at 0. Channel 1 holds 80, and its Z is
            // back where it started.
            Assert.Equal(80f, Ch(1).Volume, 3);
            Assert.Equal(0f, Ch(2).Volume, 3);
            Assert.Equal(z, Ch(1).Z);
            // The tip's theoretical volume matches the channel's 80.
            Assert.Equal(80f, scm4.GetTipByType("T1").TipState.VolumePosTheoretical, 3);
            Assert.True(scm4.Dispense(out _, "T1", 0f, 7f, true));
            Assert.Equal(7f, Ch(1).Volume);
        }

        [Fact]
        public void LiquidDetectionStopsZAtTheSurfaceAndReadsItsPosition()
        {
            Assert.True(scm4.LoadTip(Both, new[] { 50f, 50f }));
            Ch(1).LiquidSurface = 80f;
            Ch(2).LiquidSurface = 90f;
            Assert.True(scm4.SOPALiqDet(out AlarmCodeType _, "T1", 10f, 5f, 0f, 150f));
            Assert.Equal(80f, Ch(1).Z);
            Assert.Equal(0, scm4.tips.GetLiquidPos(scm4.GetTipByType("T1"), out float pos));
            Assert.Equal(80000f, pos);
            // Detection also sets the Z1 axis's CurPos to the surface position.
            Assert.Equal(80f, scm4.GetAxisByType("Z1").CurPos);
            // For both tips at once, channel 2 stops at its own surface of 90.
            Assert.True(scm4.SOPALiqDet(out AlarmCodeType[] _, Both, 10f, 5f, new[] { 0f, 0f }, new[] { 150f, 150f }));
            Assert.Equal(90f, Ch(2).Z);

            Ch(1).LiquidSurface = 180f;
            Assert.False(scm4.SOPALiqDet(out AlarmCodeType[] _, T1, 10f, 5f, new[] { 0f }, new[] { 150f }));
            // A surface past the 150 limit makes detection fail, and Z stops at 150.
            Assert.Equal(150f, Ch(1).Z);
        }

        [Fact]
        public void TipCheckThresholdsSpeedsAndTipParametersGoToTheChannel()
        {
            // The tip file asks no mount check of the head: the tip counts as mounted.
            Assert.True(scm4.CheckTipMound("T1", out bool mounted) && mounted);
            Assert.True(scm4.SetAspirateCheckParam("T1", true, true, false, 10, 20, 30));
            Assert.True(scm4.SetDispenseCheckParam("T1", true, true, 40, 50));
            // This head stores the same four thresholds under different parameter names than the
            // XYZ driver uses.
            Assert.Equal("10", Ch(1).Params["UpdateCheckEmptyParam"]);
            Assert.Equal("20", Ch(1).Params["UpdateCheckStuckParam"]);
            Assert.Equal("40", Ch(1).Params["SetEmptyCheckThreshold"]);
            Assert.Equal("50", Ch(1).Params["SetBlockCheckThreshold"]);

            HXTip tip = scm4.GetTipByType("T1");
            Assert.True(scm4.SetVelocity("T1", 5f, 6f, 7f));
            Assert.Equal(50f, tip.AspirateParam.MaxSpeed);
            Assert.Equal(60f, tip.DispenseParam.Acc);
            tip.Current = 3;
            Assert.Equal(0, scm4.tips.SetTipParam(tip));
            // On this head SetTipParam sends the tip's Current as SetPowerLockIPhase.
            Assert.Equal("3", Ch(1).Params["SetPowerLockIPhase"]);
        }

        [Fact]
        public void TipAxesMoveHomeAndStop()
        {
            Assert.True(scm4.MoveAbsY("T1", 30f));
            Assert.Equal(30f, Ch(1).Y);
            Assert.True(scm4.MoveAbsY(Both, new[] { 5f, 14f }));
            Assert.Equal(new[] { 5f, 14f }, new[] { Ch(1).Y, Ch(2).Y });
            Assert.True(scm4.MoveAbsZ("T1", 60f));
            Assert.Equal(60f, Ch(1).Z);
            Assert.True(scm4.MoveAbsZ(Both, new[] { 70f, 70f }));
            Assert.Equal(70f, Ch(2).Z);
            // Different Z targets for each tip in one call.
            Assert.True(scm4.MoveAbsZ(Both, new[] { 20f, 30f }));
            Assert.Equal(new[] { 20f, 30f }, new[] { Ch(1).Z, Ch(2).Z });
            Assert.True(scm4.StopMoveY("T1") && scm4.StopMoveY(Both) && scm4.StopMoveZ("T1") && scm4.StopMoveZ(Both));
            // Stopping leaves Z2's CurPos at its last target, 30.
            Assert.Equal(30f, scm4.GetAxisByType("Z2").CurPos);
            Assert.True(scm4.Stop());

            Assert.True(scm4.HomeZ("T1") && scm4.HomeZ(Both) && scm4.HomeY("T1") && scm4.HomeY(Both));
            Assert.Equal(0f, Ch(1).Z + Ch(2).Z + Ch(1).Y + Ch(2).Y);
            Assert.True(scm4.MoveSeparationDistance(9f));
            // MoveSeparationDistance(9) sets the two Y axes 9 apart.
            Assert.Equal(9f, Ch(2).Y - Ch(1).Y);
            Assert.True(scm4.MoveSeparationDistance(3f, new[] { 12f }));
            // With the extra 12, channel 1 moves to 3 and channel 2 to 15, which is 12 beyond it.
            Assert.Equal(new[] { 3f, 15f }, new[] { Ch(1).Y, Ch(2).Y });
            Assert.True(scm4.HomeSeparationDistance());
            Assert.Equal(0f, Ch(1).Y + Ch(2).Y);

            Assert.True(scm4.Aspirate(out _, "T1", 25f) && scm4.MoveAbsZ(Both, new[] { 20f, 30f }));
            Assert.True(scm4.HomeAll());
            // HomeAll brings both Z axes to zero and empties the 25 drawn into channel 1.
            Assert.Equal(0f, Ch(1).Z + Ch(2).Z + Ch(1).Volume);
            Assert.True(scm4.HomeAllArm());
        }

        [Fact]
        public void RefusedCommandsFail()
        {
            Assert.True(scm4.Aspirate(out _, "T1", 10f));
            // More than the channel holds, past its capacity, a tip that is not there.
            Assert.False(scm4.Dispense(out _, "T1", 20f));
            // The refused dispense leaves the 10 in place.
            Assert.Equal(10f, Ch(1).Volume);
            Assert.False(scm4.Aspirate(out AlarmCodeType alarm, "T1", 5000f));
            // The reply's text matches none of the listed error hashes.
            Assert.Equal(AlarmCodeType.AlarmCode_NotHome, alarm);
            // The constructor dropped both tips, so there is no tip to drop.
            Assert.False(scm4.DropTip("T1"));
            Assert.False(scm4.SOPALiqDet(out AlarmCodeType _, "T1", 10f, 5f, 0f, 150f));

            scm4.Close();
            Assert.False(scm4.GetAirPressureValue("T1", out _));
            Assert.False(scm4.HomeMove("T1"));
        }

        [Fact]
        public void SetSimulatorSwapsInTheBaseDriverAndBack()
        {
            Assert.True(scm4.Aspirate(out _, "T1", 10f));
            scm4.SetSimulator(true);
            try
            {
                scm4.HomeAll();
                Assert.Equal(10f, Ch(1).Volume);
            }
            finally
            {
                scm4.SetSimulator(false);
            }
            // Back on the SOCON driver, HomeMove empties the channel.
            Assert.True(scm4.HomeMove("T1"));
            Assert.Equal(0f, Ch(1).Volume);
        }
    }
}
