using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using cszmcaux;
using DriverManager.DriverLibrary;
using Xunit;

namespace DriverManager.Tests
{
    /// <summary>
    /// The axes jobs on the bus card: Axes_2 on ZMotionCardBus "AxesBus" at 127.0.0.12 (the in-process
    /// ZMotion stand-in), with the axes, IO and zone of the sample file Key4292.
    /// </summary>
    [Collection("Axes")]
    public class AxesBusTests : IDisposable
    {
        private const string CardIp = "127.0.0.12";
        private static bool homed;
        private readonly AxesComp bus = (AxesComp)ComponentsManager.Instance.ComponentDic["Axes_2"];

        public void Dispose()
        {
            bus.StopCheckAxisStatus();
            bus.IsEMGStop = false;
            bus._isPause = false;
            global::DriverLibrary.DeviceBase.IsEMGStop = false;
        }

        private static bool WaitFor(Func<bool> condition, int ms = 3000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < ms)
                Thread.Sleep(20);
            return condition();
        }

        /// <summary>Connected, with the status monitor running (the moves wait on it).</summary>
        private void Ready(bool home = false)
        {
            if (!bus.Connected)
                Assert.True(bus.Initialize());
            bus.StartCheckAxisStatus();
            if (home && !homed)
                Assert.True(homed = bus.HomeMove(new[] { "X", "Y", "Z" }));
        }

        /// <summary>Where the axis stands on the controller.</summary>
        private float Pos(string name)
        {
            var axis = bus.GetAxisByType(name);
            Assert.Equal(0, bus.card.GetPosition(axis));
            return axis.Position;
        }

        [Fact]
        public void InitializeLoadsTheCardSettingsAndTheMonitorReadsHeartbeatAndEnable()
        {
            // IniBus's ready flag is not held by the controller's program: it reads as an error,
            // and Initialize goes on without the wait.
            var vars = zmcaux.UserVarsAt(CardIp);
            bus.Close();
            vars.Remove("Key16452");
            vars.Remove("Key16526");
            Assert.True(bus.Initialize());
            Assert.False(vars.ContainsKey("Key16526"));
            Assert.Equal(new[] { "X", "Y", "Z", "左泵1", "右泵2", "Shaker" }, bus.Axes.Select(a => a.Name));
            Assert.Equal(300f, bus.GetAxisByType("X").PositiveSoftLimit);
            Assert.Equal(4, bus.DIs.Count);
            Assert.Equal(8, bus.DOs.Count);
            Assert.Equal("Zone1", bus.card.NoFlyZonesCollect.Single().Name);
            // IsHeartbeat 1 in TableInfo/AxisInfo.xml.
            Assert.Equal(1f, vars["_reserveParam_2"]);

            vars.Remove("Heartbeat");
            bus.StartCheckAxisStatus();
            Assert.True(WaitFor(() => vars.ContainsKey("Heartbeat")));
            // The bus axes were enabled by the card's setup; the monitor reads that back.
            Assert.True(WaitFor(() => bus.GetAxisByType("X").IsServoOn()));
            bus.StopCheckAxisStatus();

            bus.Close();
            Assert.False(bus.Connected);
            Assert.False(bus.SetUserVar("Speed", 1));
            Assert.False(bus.StopMoveAll());
        }

        [Fact]
        public void IniBusWaitsForTheReadyFlag()
        {
            var vars = zmcaux.UserVarsAt(CardIp);
            bus.Close();
            vars["Key16452"] = 0;
            vars.Remove("Key16526");
            Task<bool> initialize = Task.Run(() => bus.Initialize());
            Assert.True(WaitFor(() => vars.ContainsKey("Key16526")));
            Assert.Equal(1f, vars["Key16526"]);
            Thread.Sleep(200);
            Assert.False(initialize.IsCompleted);
            vars["Key16452"] = 1;
            Assert.True(initialize.Wait(3000));
            Assert.True(initialize.Result);
        }

        [Fact]
        public void HomingBringsTheAxesToZero()
        {
            Ready();
            Assert.True(bus.MoveAbsSingleSync(new[] { "X", "Shaker" }, new[] { 30f, 90f }));
            Assert.True(bus.XYZHomeMove("X", "Y", "Z", "Shaker"));
            Assert.Equal(new[] { 0f, 0f, 0f, 0f }, new[] { "X", "Y", "Z", "Shaker" }.Select(Pos));
            Assert.True(bus.GetAxisByType("Shaker").Status.IsHomed);

            // A bus axis and a pulse axis homed by the card.
            Assert.True(bus.MoveAbsSingleSync(new[] { "Y", "左泵1" }, new[] { 20f, 500f }));
            Assert.True(bus.HomeMove(new[] { "Y", "左泵1" }));
            Assert.Equal(new[] { 0f, 0f }, new[] { Pos("Y"), Pos("左泵1") });
        }

        [Fact]
        public void SingleAxisMovesStandWhereSentAndStopOnRequest()
        {
            Ready();
            Assert.True(bus.MoveAbsSingleSync("X", 40));
            Assert.Equal(40f, Pos("X"));
            Assert.True(bus.MoveRelSingleSync("X", -15));
            Assert.Equal(25f, Pos("X"));
            Assert.True(bus.MoveAbsSingleAsync("Y", 30));
            Assert.True(bus.IsMoveStop(new[] { bus.GetAxisByType("Y") }, out bool cancelled));
            Assert.False(cancelled);
            Assert.Equal(30f, Pos("Y"));

            Assert.True(bus.SetVelocity("Y", 50f));
            Assert.True(bus.MoveAbsSingleAsync("Y", 190, 10));
            Assert.True(WaitFor(() => Pos("Y") > 35));
            Assert.True(bus.StopMove(new[] { "Y" }));
            // The stop request also ends the wait on the axis, as cancelled.
            Assert.True(bus.IsMoveStop(new[] { bus.GetAxisByType("Y") }, out cancelled));
            Assert.True(cancelled);
            float stopped = Pos("Y");
            Thread.Sleep(200);
            Assert.Equal(stopped, Pos("Y"));
            Assert.InRange(stopped, 35f, 100f);
        }

        [Fact]
        public void ATargetPastTheSoftLimitEndsInAnAlarmThatResetAxisAlarmClears()
        {
            Ready();
            Assert.False(bus.CheckPosIsInRange("X", 350));
            Assert.True(bus.CheckPosIsInRange("X", 300));
            Assert.False(bus.CheckPosIsInRange("Nope", 1));
            // An unknown axis reaches the card as null, and the card's code throws.
            Assert.Throws<NullReferenceException>(() => bus.MoveAbsSingleSync("Nope", 5));

            // The controller stops the axis at its limit and flags it; the wait ends on the alarm.
            Assert.False(bus.MoveAbsSingleSync("X", 350));
            Assert.Equal(300f, Pos("X"));
            Assert.True(bus.GetAxisByType("X").Status.IsAlarm);
            Assert.True(bus.ResetAxisAlarm());
            Assert.True(WaitFor(() => !bus.GetAxisByType("X").Status.IsAlarm));
            Assert.True(bus.MoveAbsSingleSync("X", 10));
            Assert.Equal(10f, Pos("X"));
        }

        [Fact]
        public void XYMovesGoAroundTheNoFlyZoneAndStayOutOfIt()
        {
            Ready(true);
            Assert.True(bus.MoveToXY("X", "Y", 50, 60));
            Assert.Equal(new[] { 50f, 60f }, new[] { Pos("X"), Pos("Y") });

            // The straight line to (200, 60) crosses the zone (100..150, 40..80): the move goes
            // through its safe points (y 100) instead.
            float highest = 0;
            Task<bool> move = Task.Run(() => bus.MoveToXY("X", "Y", 200, 60));
            while (!move.Wait(10))
                highest = Math.Max(highest, Pos("Y"));
            Assert.True(move.Result);
            Assert.InRange(highest, 90f, 100f);
            Assert.Equal(new[] { 200f, 60f }, new[] { Pos("X"), Pos("Y") });

            // A target inside a zone that stops on entry is refused.
            Assert.False(bus.MoveToXY("X", "Y", 120, 60));
            Assert.Equal(200f, Pos("X"));

            Assert.Equal(0, bus.MergeMoveToXY("X", "Y", new[] { new global::DriverLibrary.Point3D { X = 220, Y = 20 }, new global::DriverLibrary.Point3D { X = 240, Y = 30 } }));
            Assert.Equal(new[] { 240f, 30f }, new[] { Pos("X"), Pos("Y") });
        }

        [Fact]
        public void XYZMovesEndAtTheirTargets()
        {
            Ready(true);
            Assert.True(bus.MoveToXYZ("X", "Y", "Z", 20, 30, 10));
            Assert.Equal(new[] { 20f, 30f, 10f }, new[] { "X", "Y", "Z" }.Select(Pos));
            Assert.True(bus.MoveToXYZConcurrently("X", "Y", "Z", 40, 50, 20));
            Assert.Equal(new[] { 40f, 50f, 20f }, new[] { "X", "Y", "Z" }.Select(Pos));
            Assert.True(bus.MoveToXYZCur("X", "Y", "Z", new[] { 50f, 60f, 20f }, new[] { 60f, 50f, 25f }));
            Assert.Equal(new[] { 60f, 50f, 25f }, new[] { "X", "Y", "Z" }.Select(Pos));
            // Whole circles: X and Y end where they began, Z rises by the height.
            Assert.True(bus.MoveToXYZSpiral("X", "Y", "Z", new[] { 50f, 50f }, 1, 0, 4));
            Assert.Equal(60f, Pos("X"), 2);
            Assert.Equal(50f, Pos("Y"), 2);
            Assert.Equal(29f, Pos("Z"), 2);
        }

        [Fact]
        public void JogPauseStopAllAndTheEmergencyInput()
        {
            Ready();
            Assert.True(bus.MoveAbsSingleSync("Y", 0));
            Assert.True(bus.MoveJog("Y", 1));
            Assert.True(WaitFor(() => Pos("Y") > 5));
            bus.StopJog("Y");
            float stopped = Pos("Y");
            Thread.Sleep(150);
            Assert.Equal(stopped, Pos("Y"));

            Assert.True(bus.MoveAbsSingleSync("X", 0));
            Assert.True(bus.MoveAbsSingleAsync("X", 100, 20));
            Assert.True(WaitFor(() => bus.GetAxisByType("X").Status.IsMoving));
            Assert.True(bus.MovePause("X"));
            float paused = Pos("X");
            Thread.Sleep(150);
            Assert.Equal(paused, Pos("X"));
            Assert.True(bus.MoveResume("X"));
            Assert.True(bus.IsMoveStop(new[] { bus.GetAxisByType("X") }, out _));
            Assert.Equal(100f, Pos("X"));

            Assert.True(bus.MoveAbsSingleAsync("Z", 90, 10));
            Assert.True(bus.StopMoveXYZ("X", "Y", "Z"));
            Assert.True(bus.StopMoveAll());
            Assert.True(global::DriverLibrary.DeviceBase.IsEMGStop);
            Assert.True(Pos("Z") < 90);

            // The input named EMERGENCY: its rising edge stops the moves, its falling edge resets.
            Assert.True(bus.SetUserVar("_FillCheck", 1));
            zmcaux.SetInputAt(CardIp, 2, true);
            Assert.True(bus.GetOperateDI_EMGSignal());
            Assert.True(bus.IsEMGStop);
            Assert.False(bus.MoveAbsSingleSync("X", 5));
            zmcaux.SetInputAt(CardIp, 2, false);
            Assert.False(bus.GetOperateDI_EMGSignal());
            Assert.False(bus.IsEMGStop);
            Assert.Equal(0f, zmcaux.UserVarsAt(CardIp)["_FillCheck"]);
        }

        [Fact]
        public void ServoOffAndOnReachTheControllerAndClearAlarmResetsTheDrive()
        {
            Ready();
            var x = bus.GetAxisByType("X");
            Assert.True(bus.SevoOff("X"));
            Assert.True(WaitFor(() => !x.IsServoOn()));
            Assert.True(bus.SevoOn("X"));
            Assert.True(WaitFor(() => x.IsServoOn()));
            Assert.True(bus.ClearAlarm("X"));
        }

        [Fact]
        public void OutputsInputsUserVariablesAndStatusLamps()
        {
            Ready();
            // The inputs are read here only, not by the monitor as well.
            bus.StopCheckAxisStatus();
            Assert.True(bus.SetDO("AlarmLamp", true));
            Assert.True(bus.GetDO("AlarmLamp", out bool lamp, true));
            Assert.True(lamp);
            Assert.True(bus.SetDO("AlarmLamp", false));
            Assert.False(bus.SetDO("Nope", true));
            zmcaux.SetInputAt(CardIp, 3, true);
            Assert.True(bus.GetDI("Idle", out bool idle));
            Assert.True(idle);
            zmcaux.SetInputAt(CardIp, 3, false);

            int changes = 0;
            global::DriverLibrary.SignalChangedEventHandler changed = (s, e) => changes++;
            bus.SignalChanged += changed;
            try
            {
                Assert.True(bus.SetOperateDI("Start", "Stop"));
                zmcaux.SetInputAt(CardIp, 1, true);
                Assert.True(bus.GetOperateDI("Start", "Stop"));
                Assert.Equal(1, changes);
                zmcaux.SetInputAt(CardIp, 1, false);
                Assert.True(bus.GetOperateDI("Start", "Stop"));
                Assert.Equal(2, changes);
            }
            finally
            {
                bus.SignalChanged -= changed;
            }

            Assert.True(bus.SetUserVar("Speed", 42.5f));
            Assert.Equal(0, bus.card.ReadUserVar(0, "Speed", out float speed));
            Assert.Equal(42.5f, speed);
            Assert.True(bus.SetStatusLampConfig(7));
            var vars = zmcaux.UserVarsAt(CardIp);
            Assert.Equal(new[] { 0f, 1f, 2f, 3f, 3f, 7f, 1f }, new[] { "Alarm", "Warn", "Auto", "MInit", "_IdleSignalNo", "_MInitLEDTwinkle", "_LEDEnableStatus" }.Select(n => vars[n]));
        }

        [Fact]
        public void PumpStrokesMeterTheVolumesAndShakersTurn()
        {
            Ready();
            var pumps = new[] { "左泵1", "右泵2" };
            float[] highest = new float[2];
            Task<bool> pump = Task.Run(() => bus.MovePump(pumps, new[] { 12000f, 3000f }, 50000));
            while (!pump.Wait(10))
                for (int i = 0; i < 2; i++)
                    highest[i] = Math.Max(highest[i], Pos(pumps[i]));
            Assert.True(pump.Result);
            // Sampled: the first stroke of each pump (at most 10000) is its highest point.
            Assert.InRange(highest[0], 9000f, 10000f);
            Assert.InRange(highest[1], 2500f, 3000f);
            Assert.Equal(new[] { 0f, 0f }, pumps.Select(Pos));
            Assert.True(bus.GetDO("1-115", out bool valve, true));
            Assert.False(valve);

            // Grouped left then right: the right pump gets the second volume.
            highest = new float[2];
            pump = Task.Run(() => bus.MovePump2(pumps, new[] { 2000f, 4000f }, 50000, "", 0));
            while (!pump.Wait(10))
                for (int i = 0; i < 2; i++)
                    highest[i] = Math.Max(highest[i], Pos(pumps[i]));
            Assert.True(pump.Result);
            Assert.InRange(highest[0], 1500f, 2000f);
            Assert.InRange(highest[1], 3500f, 4000f);
            Assert.False(bus.MovePump(new[] { "Nope1" }, new[] { 1f }, 100));

            // One turn a second (360 a second) for a second, then 2 turns by position.
            float start = Pos("Shaker");
            Assert.True(bus.MoveShaker("Shaker", 1f, 1f));
            Assert.InRange(Pos("Shaker") - start, 300f, 600f);
            start = Pos("Shaker");
            Assert.True(bus.MoveShaker2("Shaker", 1f, 2f));
            Assert.Equal(start + 720f, Pos("Shaker"), 2);
            Assert.True(bus.MoveShaker("Shaker", 90f, 50));
            Assert.Equal(90f, Pos("Shaker"));
            Assert.False(bus.MoveShaker("Nope", 1f, 1f));
        }

        [Fact]
        public void ChainedPressTriggersEachNextAxis()
        {
            Ready();
            Assert.True(bus.MoveAbsSingleSync(new[] { "Z", "Y" }, new[] { 0f, 0f }));
            Task<bool> press = Task.Run(() => bus.MoveASynmoveSync(new[] { "Z", "Y" }, new[] { 0f, 0f }, new[] { 30f, 0f },
                new[] { 20f, 40f }, new[] { 5f, 10f }, new[] { 100, 100 }));
            Assert.True(press.Wait(10000));
            Assert.True(press.Result);
            Assert.Equal(new[] { 5f, 10f }, new[] { Pos("Z"), Pos("Y") });
        }
    }
}
