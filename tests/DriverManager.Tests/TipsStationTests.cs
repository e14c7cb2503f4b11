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
            // The mount check, speeds and dispense checks are not asked of the station, and Stop
            // has no command here (TipsComp stops Z through the base).
            Assert.True(belbetor.CheckTipMound("Tip1", out bool mounted) && mounted);
            Assert.True(belbetor.SetVelocity("Tip1", 8f, 50f, 50f));
            Assert.Equal(8f, belbetor.GetTipByType("Tip1").AspirateParam.MaxSpeed);
            Assert.True(belbetor.Stop());
            // Liquid detection: the plain form is -1 by design; the position form needs
            // LiqDetEnable, which this driver's loader never sets.
            Assert.False(belbetor.SOPALiqDet(out AlarmCodeType code, "Tip1"));
            Assert.False(belbetor.SOPALiqDet(out code, "Tip1", 10f, 5f, 0f, 30f));
        }

        [Fact]
        public void AnUnknownTipNameIsNotFound()
        {
            Assert.True(belbetor.Initialize());
            Assert.Throws<NullReferenceException>(() => belbetor.HomeZ("Tip9"));
        }

        [Fact]
        public void CallavioHomesDropsAndReadsPressureButStopsAtItsHiddenAxisKeys()
        {
            // The point names come from a hidden key ("Xx"): the one point is named "".
            Assert.True(callavio.Initialize());
            Assert.Contains("0", pump.Requests);
            pump.Channels["0"].Tip = true;
            pump.Channels["0"].Volume = 3f;
            Assert.True(callavio.HomeMove(""));
            Assert.Equal(0f, pump.Channels["0"].Volume);
            Assert.True(callavio.DropTip(""));
            Assert.False(pump.Channels["0"].Tip);
            // No tip left: the pump refuses with an error status.
            Assert.False(callavio.DropTip(""));
            pump.Channels["0"].Pressure = 7.25f;
            Assert.True(callavio.GetAirPressureValue("", out float pressure));
            Assert.Equal(7.25f, pressure);
            // Aspirate, dispense and speeds need the point's axis; the axis keys are hidden
            // (Key3296, ..), so no axis loads.
            Assert.Empty(callavio.Axes);
            Assert.Throws<InvalidOperationException>(() => callavio.Aspirate(out AlarmCodeType code, "", 5f));
            Assert.Throws<InvalidOperationException>(() => callavio.SetVelocity("", 5f, 1f, 1f));
        }

        [Fact]
        public void CallavioGivesUpWhenThePumpIsSilent()
        {
            Assert.True(callavio.Initialize());
            // Each command waits 3 s and is sent twice: this takes about 12 s.
            pump.Silent = true;
            Assert.False(callavio.GetAirPressureValue("", out _));
        }
    }
}
