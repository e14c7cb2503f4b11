using System;
using System.Linq;
using Devices;
using DriverLibrary;
using DriverManager.DriverLibrary;
using Xunit;

namespace DriverManager.Tests
{
    /// <summary>
    /// The tips jobs of the Belbetor station (Tips_5, stand-in at 127.0.0.24:8802), the CALLAVIO
    /// pump (Tips_6, 127.0.0.25:8802).
    /// </summary>
    [Collection("TipsStation")]
    public class TipsStationTests : IDisposable
    {
        private readonly TipsComp belbetor = (TipsComp)ComponentsManager.Instance.ComponentDic["Tips_5"];
        private readonly TipsComp callavio = (TipsComp)ComponentsManager.Instance.ComponentDic["Tips_6"];
        private readonly BelbetorStation station = (BelbetorStation)new BelbetorStation().Start();
        private readonly CallavioPump pump = (CallavioPump)new CallavioPump().Start();
        private static readonly string[] Both = { "Tip1", "Tip2" };

        public void Dispose()
        {
            // The receive side keeps its lock for up to 3 s while the reply event is set (as Close
            // leaves it); a reply just handled lets go within 10 ms. Close disposes the driver
            // once; a later Close must still close the link.
            System.Threading.Thread.Sleep(50);
            foreach (var comp in new[] { belbetor, callavio })
            {
                comp.Close();
                comp.tips.Close();
            }
            station.Dispose();
            pump.Dispose();
        }

        private string LastText => station.Requests.Last(r => r.Key != 0x63).Value;

        [Fact]
        public void BelbetorInitializeSendsTheLinkNumberAndHomeStopsAtItsLostText()
        {
            Assert.True(belbetor.Initialize());
            Assert.True(belbetor.Connected);
            Assert.Contains(new System.Collections.Generic.KeyValuePair<byte, string>(0x51, "1"), station.Requests);

            // Home's command text is lost (Format("", ..)): an empty 0x51 text goes out, the
            // station refuses it, and 0x51 replies count as done whatever their status.
            Assert.True(belbetor.HomeMove("Tip1"));
            Assert.Equal("", LastText);
            Assert.True(belbetor.Aspirate(out _, "Tip1", 5f));
            Assert.Equal("", LastText);
            Assert.Equal(0f, station.Channels[1].Volume);
            // HomeAll sends its lost text too, then looks up an axis by a hidden name.
            Assert.Throws<InvalidOperationException>(() => belbetor.HomeAll());
            Assert.Equal("", LastText);
            Assert.Throws<InvalidOperationException>(() => belbetor.HomeSeparationDistance());
            Assert.False(belbetor.MoveSeparationDistance(0f));
        }

        [Fact]
        public void BelbetorAspiratesDispensesAndDropsOnTheStation()
        {
            Assert.True(belbetor.Initialize());
            station.Channels[1].Tip = station.Channels[2].Tip = true;
            float held = belbetor.GetTipByType("Tip1").TipState.VolumePosTheoretical;

            Assert.True(belbetor.Aspirate(out AlarmCodeType[] codes, Both, new[] { 10f, 5f }));
            Assert.Equal(new[] { 10f, 5f }, new[] { station.Channels[1].Volume, station.Channels[2].Volume });
            Assert.Equal(held + 10f, belbetor.GetTipByType("Tip1").TipState.VolumePosTheoretical);
            Assert.True(belbetor.Dispense(out AlarmCodeType code, "Tip1", 4f, 1f));
            Assert.StartsWith("DIAN_YE,1,400,100,", LastText);
            Assert.Equal(7f, station.Channels[1].Volume);
            // More than the tip holds: the station answers the job with a failing status.
            Assert.False(belbetor.Dispense(out code, "Tip2", 6f));
            Assert.Equal(5f, station.Channels[2].Volume);
            // The follow-up form with unequal volumes: one DISPA a tip, each locked to its own id,
            // gathered at the end.
            Assert.True(belbetor.Dispense(out codes, Both, new[] { 2f, 1f }, true, 1f, 1f, 10f));
            Assert.Matches(@"^DISPA 1_1 200 0 \d+ 10 1000\|DISPA 2_2 100 0 \d+ 10 1000#GATHER 1,2#$", LastText);
            Assert.Equal(new[] { 5f, 4f }, new[] { station.Channels[1].Volume, station.Channels[2].Volume });
            // With the last tip disabled, the per-tip forms still close their command.
            belbetor.GetTipByType("Tip2").Enable = false;
            try
            {
                Assert.True(belbetor.Aspirate(out codes, Both, new[] { 3f, 1f }, true, 1f, 1f, 10f));
                Assert.EndsWith("αxh[1].aspe()#", LastText);
                Assert.True(belbetor.Dispense(out codes, Both, new[] { 2f, 1f }, true, 1f, 1f, 10f));
                Assert.Equal(new[] { 6f, 4f }, new[] { station.Channels[1].Volume, station.Channels[2].Volume });
            }
            finally
            {
                belbetor.GetTipByType("Tip2").Enable = true;
            }

            Assert.True(belbetor.DropTip(Both));
            Assert.Equal("DROPM 1_2 0", LastText);
            Assert.False(station.Channels[1].Tip || station.Channels[2].Tip);
            Assert.False(belbetor.DropTip("Tip1"));
        }

        [Fact]
        public void BelbetorMovesZAndSetsAndReadsTheChannels()
        {
            Assert.True(belbetor.Initialize());
            Assert.True(belbetor.HomeZ(Both));
            Assert.True(belbetor.MoveAbsZ("Tip1", 12.5f));
            Assert.StartsWith("z.1,pos,12500,", LastText);
            Assert.True(belbetor.MoveAbsZ(Both, new[] { 20f, 30f }));
            Assert.Equal(new[] { 20000, 30000 }, new[] { station.Channels[1].Z, station.Channels[2].Z });
            Assert.Equal(30f, belbetor.GetAxisByType("Z2").CurPos);
            // Past the axis's MaxMM (100): refused before anything is sent.
            int sent = station.Requests.Count;
            Assert.False(belbetor.MoveAbsZ("Tip1", 150f));
            Assert.Equal(sent, station.Requests.Count);

            Assert.True(belbetor.SetAspirateCheckParam("Tip2", true, true, false, 50, 60, 0));
            Assert.Equal(5f, station.Channels[2].Registers["8192,60"]);
            Assert.Equal(new[] { 50f, 60f }, new[] { station.Channels[2].Registers["8192,72"], station.Channels[2].Registers["8192,70"] });
            station.Channels[1].Pressure = 12.5f;
            station.Channels[2].Pressure = -3f;
            Assert.True(belbetor.GetAirPressureValue(Both, out float[] pressures));
            Assert.Equal(new[] { 12.5f, -3f }, pressures);
            // Liquid detection by position needs LiqDetEnable, which this driver's loader never sets.
            Assert.False(belbetor.SOPALiqDet(out AlarmCodeType code, "Tip1", 10f, 5f, 0f, 30f));
            // The multi-tip form checks the start, as the single-tip one: past MaxMM it sends nothing.
            station.Channels[1].Tip = station.Channels[2].Tip = true;
            Assert.False(belbetor.SOPALiqDet(out AlarmCodeType[] codes, Both, 10f, 5f, new[] { 150f, 150f }, new[] { 30f, 30f }));
            Assert.DoesNotContain(station.Requests, r => r.Value.StartsWith("MR "));
        }

        [Fact]
        public void CallavioAspiratesDispensesAndDropsOnThePump()
        {
            // Initial homes every tip: the one point "Tip1" at address 0, on the axis of 10 steps a ul.
            Assert.True(callavio.Initialize());
            Assert.Contains("0", pump.Requests);
            var channel = pump.Channels["0"];
            channel.Tip = true;
            Assert.True(callavio.SetVelocity("Tip1", 5f, 1f, 1f));
            Assert.Equal(11, channel.Level);
            Assert.True(callavio.Aspirate(out AlarmCodeType code, "Tip1", 12.5f));
            Assert.Equal("0125", pump.Requests.Last(r => !r.StartsWith("CMD_TIP_STATE")));
            Assert.True(callavio.Dispense(out code, "Tip1", 4f));
            Assert.True(callavio.Dispense(out code, "Tip1", 2.5f, false, 0f, 0f, 0f));
            Assert.Equal(6f, channel.Volume);
            Assert.Equal(6f, callavio.GetTipByType("Tip1").TipState.VolumePosTheoretical);
            Assert.True(callavio.HomeMove("Tip1"));
            Assert.Equal(0f, channel.Volume);

            // The loader reads no tip-detection flag; with the host's, the pump is asked.
            HXTip tip = callavio.GetTipByType("Tip1");
            tip.IsCheckTip = true;
            try
            {
                Assert.True(callavio.CheckTipMound("Tip1", out bool mounted) && mounted);
                Assert.True(callavio.DropTip("Tip1"));
                Assert.False(channel.Tip);
                Assert.True(callavio.CheckTipMound("Tip1", out mounted));
                Assert.False(mounted);
            }
            finally
            {
                tip.IsCheckTip = false;
            }
        }

        [Fact]
        public void CallavioRefusesADispenseOfMoreThanIsHeld()
        {
            Assert.True(callavio.Initialize());
            pump.Channels["0"].Tip = true;
            Assert.True(callavio.Aspirate(out AlarmCodeType code, "Tip1", 3f));
            // The pump refuses with error 3; the position read that follows is a string-table
            // token, which the pump refuses as any unknown command.
            Assert.False(callavio.Dispense(out code, "Tip1", 5f));
            Assert.Equal(AlarmCodeType.OUT_LIMIT, code);
            Assert.Equal(3f, pump.Channels["0"].Volume);
            Assert.Equal(3f, callavio.GetTipByType("Tip1").TipState.VolumePosTheoretical);
            Assert.Contains("Key9390", pump.Requests);
        }

        [Fact]
        public void CallavioGivesUpWhenThePumpIsSilent()
        {
            Assert.True(callavio.Initialize());
            // Each command waits 3 s and is sent twice: this takes about 12 s.
            pump.Silent = true;
            Assert.False(callavio.GetAirPressureValue("Tip1", out _));
        }
    }
}
