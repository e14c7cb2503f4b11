using System;
using System.Threading;
using System.Threading.Tasks;
using cszmcaux;
using DriverManager.DriverLibrary;
using Xunit;
using AlarmCodeType = global::DriverLibrary.AlarmCodeType;
using HXAxis = global::DriverLibrary.HXAxis;

namespace DriverManager.Tests
{
    /// <summary>
    /// The MotionTips jobs (Tips_4, "运动平台") on the Axes card (ZMotion stand-in at 127.0.0.11): the tip
    /// "Pump" of Configuration/D03/Driver_HXTips.xml is the card's axis Pump, its sensor the input
    /// TipSensor (4) and its drop valve the output DropValve (14) of Resources/AxisMap/ZMAxis_D03.xml.
    /// </summary>
    [Collection("Axes")]
    public class TipsMotionTests : AxesCardTests, IDisposable
    {
        private const string CardIp = "127.0.0.11";
        private readonly TipsComp motion = (TipsComp)ComponentsManager.Instance.ComponentDic["Tips_4"];

        /// <summary>
        /// Opens the card and starts its status monitor (the waits read the state it polls), as the
        /// host does, binds the tips to the card and puts a tip on the sensor.
        /// </summary>
        public TipsMotionTests() : base("Axes_1")
        {
            Assert.True(axes.Initialize());
            axes.StartCheckAxisStatus();
            Assert.True(motion.Initialize());
            Assert.True(motion.SetVelocity("Pump", 200f, 2000f, 2000f));
            zmcaux.SetInputAt(CardIp, 4, true);
        }

        public void Dispose()
        {
            zmcaux.SetInputAt(CardIp, 4, false);
            axes.StopCheckAxisStatus();
            axes.Close();
        }

        /// <summary>Where the pump axis stands on the controller.</summary>
        private float Pump => At("Pump");

        [Fact]
        public void InitializeBindsTheCard()
        {
            Assert.True(motion.Connected);
            Assert.True(motion.HomeMove("Pump"));
            axes.Close();
            Assert.False(motion.Connected);
        }

        [Fact]
        public void MountReturnsThePumpToItsStartAndDropEjectsThroughTheValve()
        {
            Assert.True(motion.Aspirate(out AlarmCodeType code, "Pump", 30f));
            Assert.True(motion.LoadTip("Pump"));
            Assert.Equal(0f, Pump, 3);
            Assert.True(motion.Aspirate(out code, "Pump", 30f));
            // The drop empties the pump back to its start, then opens the valve for its hold time.
            Task<bool> drop = Task.Run(() => motion.DropTip("Pump"));
            bool opened = false;
            while (!drop.Wait(10))
                opened |= axes.GetDO("DropValve", out bool on, true) && on;
            Assert.True(drop.Result && opened);
            Assert.True(axes.GetDO("DropValve", out bool open, true) && !open);
            Assert.Equal(0f, Pump, 3);
        }

        [Fact]
        public void AspirateAndDispenseMoveThePumpByTheVolumes()
        {
            float start = Pump;
            Assert.True(motion.Aspirate(out AlarmCodeType code, "Pump", 50f));
            Assert.Equal(start + 50f, Pump, 3);
            // Dispensing 20 draws 5 back after it.
            Assert.True(motion.Dispense(out code, "Pump", 20f, 5f));
            Assert.Equal(start + 35f, Pump, 3);
            Assert.True(motion.Aspirate(out code, "Pump", 10f, 100f, 1000f, 1000f));
            // The multi-tip form draws its suck-back volumes back too.
            Assert.True(motion.Dispense(out AlarmCodeType[] codes, new[] { "Pump" }, new[] { 45f }, new[] { 5f }));
            Assert.Equal(start + 5f, Pump, 3);
        }

        [Fact]
        public void AspirateIsRefusedWithoutATipOnTheSensor()
        {
            zmcaux.SetInputAt(CardIp, 4, false);
            float start = Pump;
            Assert.True(motion.CheckTipMound("Pump", out bool mounted));
            Assert.False(mounted);
            Assert.False(motion.Aspirate(out AlarmCodeType code, "Pump", 50f));
            Assert.Equal(AlarmCodeType.NOTIPISMOUNT, code);
            Assert.Equal(start, Pump, 3);
        }

        [Fact]
        public void SetVelocitySetsThePumpSpeedAndStopEndsTheWait()
        {
            float start = Pump;
            // At 10 per s, aspirating 20 takes 2 s: the pump is seen on its way.
            Assert.True(motion.SetVelocity("Pump", 10f, 1000f, 1000f));
            Task<bool> aspirate = Task.Run(() => motion.Aspirate(out AlarmCodeType code, "Pump", 20f));
            Assert.True(SpinWait.SpinUntil(() => motion.tips.IsRunning && Pump > start + 1f, 3000));
            Assert.True(Pump < start + 19f);
            Assert.True(motion.Stop());
            Assert.False(aspirate.Result);
            Assert.True(axes.StopMove(new[] { "Pump" }));
        }
    }
}
