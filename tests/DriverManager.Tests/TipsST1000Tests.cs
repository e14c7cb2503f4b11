/*
 * Drives the Tips_1 component against a simulated ST1000 head reached through SimHead. It checks
 * the driver's tip state (VolumePos, VolumePosTheoretical, aspirate and dispense parameters)
 * against each channel's volume, Z, tip flag and parameter store. The component and channel 1 are
 * static, so every test in the class shares them. Each test's constructor re-initializes the
 * component, and the Link class fixture closes it and restores channel 1's liquid surface once all
 * tests have run. Tests that change shared settings (liquid surface, channel offsets, simulator
 * mode) put them back in finally or at their end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriverManager.DriverLibrary;
using DriverManager.HXTip_SOCON_ST1000;
using global::DriverLibrary;
using SOCON.API;
using Xunit;

namespace DriverManager.Tests
{
    /// <summary>
    /// The tips jobs on the sample unit's ST1000 pipette (Tips_1 on SOCONTips "Tips" at 127.0.0.21), through the
    /// in-process SOCON stand-in. Tip1 has a fixed tip (the driver does not ask the head); Tip2 takes disposable
    /// tips, and the ST1000 commands no pick-up, so its head never holds one.
    /// </summary>
    [Collection("TipsST1000")]
    public class TipsST1000Tests : IClassFixture<TipsST1000Tests.Link>
    {
        /// <summary>
        /// These are static so that Link, which xUnit creates apart from the per-test instances,
        /// can reach the same component and channel in its Dispose.
        /// </summary>
        private static readonly TipsComp tips = (TipsComp)ComponentsManager.Instance.ComponentDic["Tips_1"];
        /// <summary>
        /// Channel 1 of the head at the component's address; tests read its Volume, Z and Params
        /// and set its LiquidSurface.
        /// </summary>
        private static readonly SimChannel channel1 = SimHead.Get("127.0.0.21").Channels[1];
        /// <summary>
        /// Set by each test's constructor; tests read its TipState and parameter objects after
        /// every call.
        /// </summary>
        private readonly HXTip tip1;

        /// <summary>Closes the link once the class has run.</summary>
        public sealed class Link : IDisposable
        {
            public void Dispose()
            {
                tips.Close();
                // Restores the surface height that LiquidDetectionFindsTheSurfaceInReach also
                // resets to at its end.
                channel1.LiquidSurface = 100f;
            }
        }

        public TipsST1000Tests()
        {
            // Initialize resets every plunger, so each test starts with empty channels.
            Assert.True(tips.Initialize());
            // GetTipByType returns null for a name the component does not know.
            tip1 = tips.GetTipByType("Tip1");
        }

        [Fact]
        public void InitializeConnectsAndHomeMoveEmptiesThePlungers()
        {
            Assert.True(tips.Connected);
            // TipsAll lists the tips in id order 1, 2.
            Assert.Equal(new[] { 1, 2 }, tips.TipsAll.Select(t => t.TipId));
            Assert.True(tips.Aspirate(out _, "Tip1", 50f));
            Assert.Equal(50f, tip1.TipState.VolumePos, 3);
            // 50 aspirated, then HomeMove brings the plunger back to 0; the array form is checked
            // the same way after 30 more.
            Assert.True(tips.HomeMove("Tip1"));
            Assert.Equal(0f, tip1.TipState.VolumePos, 3);
            Assert.True(tips.Aspirate(out _, "Tip1", 30f));
            Assert.True(tips.HomeMove(new[] { "Tip1", "Tip2" }));
            Assert.Equal(0f, tip1.TipState.VolumePos, 3);
            Assert.Equal(0f, tip1.TipState.VolumePosTheoretical);
        }

        [Fact]
        public void SingleChannelFormsHoldWhatIsAspiratedAndLetDispensedVolumeLeave()
        {
            Assert.True(tips.Aspirate(out AlarmCodeType alarm, "Tip1", 100f));
            Assert.Equal(AlarmCodeType.NOALARM, alarm);
            // The extra speed arguments do not change the volume: 100 + 50 = 150 held.
            Assert.True(tips.Aspirate(out _, "Tip1", 50f, 20f, 100f, 100f));
            Assert.Equal(150f, tip1.TipState.VolumePos, 3);
            Assert.True(tips.Dispense(out _, "Tip1", 40f));
            // 150 − 40 = 110.
            Assert.Equal(110f, tip1.TipState.VolumePos, 3);
            // The follow-up form passes its suckback on: 30 leaves, 10 is drawn back.
            Assert.True(tips.Dispense(out _, "Tip1", 30f, true, 5f, 2f, 1f, 10f));
            // 110 − 30 + 10 drawn back = 90, and the theoretical volume follows the measured one.
            Assert.Equal(90f, tip1.TipState.VolumePos, 3);
            Assert.Equal(90f, tip1.TipState.VolumePosTheoretical, 3);
        }

        [Fact]
        public void MultiChannelFormsRunTheListAndRefuseAChannelWithNoTip()
        {
            string[] one = { "Tip1" };
            Assert.True(tips.Aspirate(out AlarmCodeType[] alarms, one, new[] { 80f }));
            Assert.True(tips.Dispense(out alarms, one, new[] { 50f }, new[] { 5f }));
            // 80 − 50 + 5 drawn back = 35.
            Assert.Equal(35f, tip1.TipState.VolumePos, 3);

            // Tip2 is checked and holds no tip: the whole list is refused, Tip2's slot flagged.
            Assert.False(tips.Aspirate(out alarms, new[] { "Tip1", "Tip2" }, new[] { 10f, 10f }));
            // The alarm array runs parallel to the name list; Tip1's slot reads NOALARM, yet
            // nothing is aspirated and the volume stays 35.
            Assert.Equal(new[] { AlarmCodeType.NOALARM, AlarmCodeType.NOTIPISMOUNT }, alarms);
            Assert.False(tips.Dispense(out alarms, new[] { "Tip2" }, new[] { 10f }));
            Assert.Equal(35f, tip1.TipState.VolumePos, 3);
        }

        [Fact]
        public void RefusalsOfTheCodeAndOfTheHead()
        {
            Assert.Null(tips.GetTipByType("Nope"));
            // An unknown name is not answered with false: Aspirate throws NullReferenceException.
            Assert.Throws<NullReferenceException>(() => tips.Aspirate(out _, "Nope", 10f));
            // No tip on a channel the driver checks.
            Assert.False(tips.Aspirate(out AlarmCodeType alarm, "Tip2", 10f));
            Assert.Equal(AlarmCodeType.NOTIPISMOUNT, alarm);
            // Dispensing more than is held: refused, the held volume stays.
            Assert.True(tips.Aspirate(out alarm, "Tip1", 10f));
            Assert.False(tips.Dispense(out alarm, "Tip1", 20f));
            // Only the earlier 10 is held after the refused dispense of 20.
            Assert.Equal(10f, tip1.TipState.VolumePos, 3);
            // Aspirating past the capacity: the head's refusal text maps to its alarm code.
            Assert.False(tips.Aspirate(out alarm, "Tip1", 5000f));
            Assert.Equal(AlarmCodeType.SendCmdFail, alarm);
            // Nothing to eject: no tip was pressed on.
            Assert.False(tips.DropTip("Tip1"));
            Assert.False(tips.DropTip(new[] { "Tip1", "Tip2" }));
            // Once both drop forms are refused, VolumePosTheoretical reads 0.
            Assert.Equal(0f, tip1.TipState.VolumePosTheoretical);
        }

        [Fact]
        public void DropTipEjectsATipTheArmPressedOn()
        {
            // The arm, not the pipette, presses a disposable tip on: the head's tip sensor sees it.
            SimChannel channel2 = SimHead.Get("127.0.0.21").Channels[2];
            // The test sets the head's tip flag directly, as an arm pressing a tip on would.
            channel2.TipMounted = true;
            Assert.True(tips.CheckTipMound("Tip2", out bool mounted) && mounted);
            Assert.True(tips.Aspirate(out _, "Tip2", 10f));
            Assert.True(tips.DropTip("Tip2"));
            Assert.False(channel2.TipMounted);
            Assert.Equal(0f, channel2.Volume);
            // The drop clears the tip flag and the 10 aspirated, and the next check reads not
            // mounted.
            Assert.True(tips.CheckTipMound("Tip2", out mounted) && !mounted);
        }

        [Fact]
        public void LiquidDetectionFindsTheSurfaceInReach()
        {
            channel1.LiquidSurface = 60f;
            Assert.True(tips.SOPALiqDet(out AlarmCodeType alarm, "Tip1"));
            Assert.True(tips.SOPALiqDet(out AlarmCodeType[] alarms, new[] { "Tip1" }));
            // With the surface at 60 both forms succeed and leave the channel's Z at 60.
            Assert.Equal(60f, channel1.Z);

            channel1.LiquidSurface = 500f;
            Assert.False(tips.SOPALiqDet(out alarm, "Tip1"));
            Assert.False(tips.SOPALiqDet(out alarms, new[] { "Tip1" }));
            // Tip2 fails before any search, reporting NOTIPISMOUNT.
            Assert.False(tips.SOPALiqDet(out alarm, "Tip2"));
            Assert.Equal(AlarmCodeType.NOTIPISMOUNT, alarm);
            channel1.LiquidSurface = 100f;
        }

        [Fact]
        public void TipChecksThresholdsAndSpeeds()
        {
            // Tip1 reads mounted without a tip flag on the head; Tip2 reads not mounted.
            Assert.True(tips.CheckTipMound("Tip1", out bool mounted) && mounted);
            Assert.True(tips.CheckTipMound("Tip2", out mounted) && !mounted);
            Assert.True(tips.CheckTipMound(new[] { "Tip1", "Tip2" }, out bool[] each));
            Assert.Equal(new[] { true, false }, each);
            // The bool-argument overloads disagree on Tip2: with false it reports mounted, with
            // true and 0 it reports not mounted.
            Assert.True(tips.CheckTipMound("Tip2", false, out mounted) && mounted);
            Assert.True(tips.CheckTipMound("Tip2", true, out mounted, 0) && !mounted);
            Assert.True(tips.CheckTipMound(new[] { "Tip1", "Tip2" }, true, out mounted, out List<string> failed));
            // The list form collects the names that failed the check, here only Tip2.
            Assert.Equal(new[] { "Tip2" }, failed);

            Assert.True(tips.SetAspirateCheckParam("Tip1", true, false, true, 30, 40, 50));
            // The empty threshold reaches the head as the CPTMO parameter in text form.
            Assert.Equal("30", channel1.Params["CPTMO"]);
            // With the block check off, BlockThreshhold is stored as 0, not the 40 passed.
            Assert.Equal(new[] { 30f, 0f, 50f }, new[] { tip1.AspirateParam.EmptyThreshhold, tip1.AspirateParam.BlockThreshhold, tip1.AspirateParam.FoamThreshhold });
            Assert.True(tips.SetAspirateCheckParam(new[] { "Tip1" }, true, true, false, new[] { 31 }, null, null));
            Assert.Equal(31f, tip1.AspirateParam.EmptyThreshhold);
            Assert.True(tips.SetDispenseCheckParam("Tip1", true, true, 60, 900));
            Assert.Equal(new[] { 60f, 0f }, new[] { tip1.DispenseParam.EmptyThreshhold, tip1.DispenseParam.BlockThreshhold });
            Assert.True(tips.SetDispenseCheckParam(new[] { "Tip1" }, true, false, new[] { 70 }, null));
            // The dispense threshold reaches the head as the DPMO parameter in text form.
            Assert.Equal("70", channel1.Params["DPMO"]);

            Assert.True(tips.SetVelocity("Tip1", 50f, 0f, 0f));
            // One speed of 50 with zero accelerations yields the four driver values pinned here.
            Assert.Equal(new[] { 500f, 250f, 20000f, 200000f }, new[] { tip1.AspirateParam.MaxSpeed, tip1.AspirateParam.StartSpeed, tip1.AspirateParam.Acc, tip1.DispenseParam.Acc });
            Assert.True(tips.SetVelocity(new[] { "Tip1" }, 0f, 3f, 0f, 60f, 0f, 0f));
            Assert.Equal(new[] { 1000f, 30f, 600f }, new[] { tip1.AspirateParam.MaxSpeed, tip1.AspirateParam.Acc, tip1.DispenseParam.MaxSpeed });
        }

        [Fact]
        public void CorrectedChannelPosSpacesTheChannelsAndAddsTheirOffsets()
        {
            HXTip tip2 = tips.GetTipByType("Tip2");
            // Tip2's offsets are changed on the tip object; they reach GetCorrectedChannelPos only
            // after the rebuild below.
            tip2.ChannelPosOffsetX = 0.5f;
            tip2.ChannelPosOffsetY = -1f;
            tip2.ChannelPosOffsetZ = 2f;
            // Leaving simulator mode rebuilds the offsets from the driver's tips.
            tips.SetSimulator(false);
            try
            {
                Func<Point3D, float[]> xyz = p => new[] { p.X, p.Y, p.Z };
                var point = new Point3D(100f, 50f, 10f, 0f);
                // 18 per channel in X.
                Assert.Equal(new[] { 100f, 50f, 10f }, xyz(tips.GetCorrectedChannelPos(1, point)));
                // Channel 2 in X: 100 + 18 + 0.5 = 118.5; Y: 50 − 1 = 49; Z: 10 + 2 = 12.
                Assert.Equal(new[] { 118.5f, 49f, 12f }, xyz(tips.GetCorrectedChannelPos(2, point)));
                // A Y pitch around the centre, of the two tips or of the count given.
                Assert.Equal(new[] { 100f, 50.5f, 10f }, xyz(tips.GetCorrectedChannelPos(1, point, 10f)));
                // In the pitch forms X gets only the tip's own offset, without the 18 step: 100.5
                // for channel 2.
                Assert.Equal(new[] { 100.5f, 39.5f, 12f }, xyz(tips.GetCorrectedChannelPos(2, point, 10f)));
                // A count of 4 instead of the two tips moves channel 2's Y from 39.5 to 40.5.
                Assert.Equal(new[] { 100.5f, 40.5f, 12f }, xyz(tips.GetCorrectedChannelPos(2, point, 10f, 4)));
                // Per-gap widths on a 9 pitch, no offset: Rx and Ry take the extra width below and above.
                Point3D gap = tips.GetCorrectedChannelPos(2, point, new[] { 12f });
                Assert.Equal(new[] { 100f, 59f, 10f, 62f, 59f }, new[] { gap.X, gap.Y, gap.Z, gap.Rx, gap.Ry });
                gap = tips.GetCorrectedChannelPos(2, point, new[] { 12f }, true);
                // The true flag mirrors channel 2's Y about 50: 59 becomes 41.
                Assert.Equal(new[] { 41f, 38f, 41f }, new[] { gap.Y, gap.Rx, gap.Ry });
                gap = tips.GetCorrectedChannelPos(1, point, new[] { 12f });
                Assert.Equal(new[] { 50f, 50f, 47f }, new[] { gap.Y, gap.Rx, gap.Ry });
            }
            finally
            {
                tip2.ChannelPosOffsetX = tip2.ChannelPosOffsetY = tip2.ChannelPosOffsetZ = 0f;
                // The second rebuild takes the zeroed offsets, so later tests see none.
                tips.SetSimulator(false);
            }
        }

        [Fact]
        public void AnUnknownAxisIsOutOfRangeAndSimulatorLeavesTheHeadUntouched()
        {
            // "X" names no axis of this component, so no position on it is in range.
            Assert.False(tips.CheckPosIsInRange("X", 0f));

            Assert.True(tips.Aspirate(out _, "Tip1", 10f));
            tips.SetSimulator(true);
            try
            {
                tips.Initialize();
                // In simulator mode Initialize leaves the 10 already in channel 1.
                Assert.Equal(10f, channel1.Volume, 3);
            }
            finally
            {
                tips.SetSimulator(false);
            }
            Assert.True(tips.HomeMove("Tip1"));
            // Back out of simulator mode, HomeMove empties the channel on the head.
            Assert.Equal(0f, channel1.Volume, 3);
        }
    }
}
