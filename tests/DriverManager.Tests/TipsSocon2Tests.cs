using System;
using System.Diagnostics;
using System.IO;
using AlarmCodeType = DriverLibrary.AlarmCodeType;
using HXTip = DriverLibrary.HXTip;
using DriverManager.DriverLibrary;
using DriverManager.PrivaVia;
using SOCON.API;
using Xunit;

namespace DriverManager.Tests
{
    /// <summary>
    /// The tips jobs on the SOCON XYZ driver (Tips_3, "TipsXYZ" at 127.0.0.23, tip "T1" on channel 1)
    /// through the in-process SOCON stand-in, and the stop of the SCM4 driver (Tips_2) at its hidden settings path.
    /// </summary>
    [Collection("TipsSocon2")]
    public class TipsSocon2Tests : IDisposable
    {
        private static readonly string[] T1 = { "T1" };
        private readonly TipsComp xyz = (TipsComp)ComponentsManager.Instance.ComponentDic["Tips_3"];
        private static SimHead Head => SimHead.Get("127.0.0.23");
        private static SimChannel Channel => Head.Channels[1];
        private HXTip Tip => xyz.GetTipByType("T1");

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
            Assert.Equal(0f, Channel.Volume);
        }

        [Fact]
        public void LoadTipPressesATipOnAndDropTipEjectsIt()
        {
            Connect(loadTip: true);
            Assert.True(Channel.TipMounted);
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
            Assert.True(xyz.Aspirate(out _, "T1", 20f, true, 5f, 10f, 1f));
            Assert.True(xyz.Aspirate(out _, T1, new[] { 30f }));
            Assert.True(xyz.Aspirate(out _, T1, new[] { 10f }, true, 5f, 10f, 1f));
            Assert.Equal(210f, Channel.Volume, 3);
            Assert.Equal(z + 20f, Channel.Z);

            Assert.True(xyz.Dispense(out _, "T1", 60f, 5f));
            Assert.True(xyz.Dispense(out _, T1, new[] { 15f }));
            Assert.True(xyz.Dispense(out _, "T1", 40f, true, 5f, 10f, 1f));
            Assert.True(xyz.Dispense(out _, T1, new[] { 20f }, true, 5f, 10f, 1f));
            Assert.Equal(80f, Channel.Volume, 3);
            Assert.Equal(z, Channel.Z);
            Assert.True(xyz.Dispense(out _, "T1", 0f, 7f, true));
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
            Assert.False(xyz.Dispense(out _, "T1", 10f));
            Assert.Equal(0f, Channel.Volume);
            // An unknown tip name is not checked: the driver reads the missing tip.
            Assert.Throws<NullReferenceException>(() => xyz.HomeMove("T9"));
            Assert.False(xyz.CheckPosIsInRange("W", 1f));
        }

        [Fact]
        public void LiquidDetectionStopsZAtTheSurfaceAndReadsItsPosition()
        {
            Connect(loadTip: true);
            Channel.LiquidSurface = 80f;
            Assert.True(xyz.SOPALiqDet(out AlarmCodeType[] alarms, T1, 10f, 5f, new[] { 0f }, new[] { 150f }));
            Assert.Equal(80f, Channel.Z);
            Assert.Equal(0, xyz.tips.GetLiquidPos(Tip, out float pos));
            Assert.Equal(80000f, pos);

            Channel.LiquidSurface = 180f;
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
            Assert.True(xyz.SetAspirateCheckParam("T1", true, true, false, 10, 20, 30));
            Assert.True(xyz.SetDispenseCheckParam("T1", true, true, 40, 50));
            Assert.Equal("10", Channel.Params["SetCerrParEmpty"]);
            Assert.Equal("20", Channel.Params["SetCerrParSuckPress"]);
            Assert.Equal("40", Channel.Params["SetCerrParOutputEmpty"]);
            Assert.Equal("50", Channel.Params["SetCerrParOutputPress"]);

            Assert.True(xyz.SetVelocity("T1", 5f, 6f, 7f));
            Assert.Equal(50f, Tip.AspirateParam.MaxSpeed);
            Assert.Equal(60f, Tip.DispenseParam.Acc);
            Tip.Jerk = 3;
            Assert.Equal(0, xyz.tips.SetTipParam(Tip));
            Assert.Equal("3", Channel.Params["SetAxisJerk"]);
            Assert.True(xyz.GetAirPressureValue("T1", out float pressure));
            Assert.Equal(0f, pressure);
        }

        [Fact]
        public void GantryAxesHomeMoveAndStop()
        {
            Connect(loadTip: true);
            Assert.True(xyz.MoveAbsX("T1", 120f));
            Assert.True(xyz.MoveAbsY("T1", 60f));
            Assert.Equal(120f, Head.Axes[1]);
            Assert.Equal(60f, Head.Axes[2]);
            Assert.True(xyz.MoveAbsXY("T1", 10f, 20f));
            Assert.Equal(10f, Head.Axes[1]);
            Assert.Equal(20f, Head.Axes[2]);
            Assert.True(xyz.StopMoveX("T1") && xyz.StopMoveY("T1") && xyz.StopMoveZ("T1"));

            Assert.True(xyz.HomeX("T1") && xyz.HomeY("T1") && xyz.HomeZ("T1"));
            Assert.Equal(0f, Head.Axes[1] + Head.Axes[2] + Head.Axes[3]);
            Assert.True(xyz.MoveAbsXY("T1", 10f, 20f));
            Assert.True(xyz.HomeAll());
            Assert.Equal(0f, Head.Axes[1] + Head.Axes[2]);
        }

        [Fact]
        public void OverridesWrittenToRefuseAnswerMinusOne()
        {
            Connect();
            Assert.False(xyz.LoadTip("T1"));
            Assert.False(xyz.LoadTip(T1));
            Assert.False(xyz.LoadTip(T1, new[] { 50f }));
            Assert.False(xyz.MoveAbsZ("T1", 10f));
            Assert.False(xyz.MoveAbsZ(T1, new[] { 10f }));
            Assert.False(xyz.HomeY(T1) || xyz.HomeZ(T1) || xyz.MoveAbsY(T1, new[] { 1f }));
            Assert.False(xyz.StopMoveY(T1) || xyz.StopMoveZ(T1));
            Assert.False(xyz.SOPALiqDet(out AlarmCodeType _, "T1"));
            Assert.False(xyz.SOPALiqDet(out AlarmCodeType[] _, T1));
            // Stop sends the Z stop of every tip, which this driver refuses; a channel's own stop goes through.
            Assert.False(xyz.Stop());
            Assert.Equal(0, xyz.tips.Stop(Tip));
        }

        [Fact]
        public void SerialPortThatDoesNotExistIsReportedAndOpenFails()
        {
            var text = new StringWriter();
            var listener = new TextWriterTraceListener(text);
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

        [Fact]
        public void Scm4StopsAtItsHiddenSettingsPath()
        {
            TipsComp scm4 = (TipsComp)ComponentsManager.Instance.ComponentDic["Tips_2"];
            // The settings path is built from placeholders: no tips or axes load, the connection
            // keeps its serial default, whose port does not exist.
            Assert.Empty(scm4.TipsAll);
            Assert.Empty(scm4.Axes);
            Assert.False(scm4.Initialize());
            Assert.False(scm4.Connected);
        }
    }
}
