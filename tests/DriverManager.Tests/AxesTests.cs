using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using cszmcaux;
using DriverManager.DriverLibrary;
using Xunit;
using HXAxis = global::DriverLibrary.HXAxis;
using Point3D = global::DriverLibrary.Point3D;

namespace DriverManager.Tests
{
    /// <summary>
    /// The axes jobs on Axes_1 (ZMotionCard "Axes" at 127.0.0.11), through the in-process ZMotion
    /// stand-in (AxesBusTests has Axes_2).
    /// Axes_1 loads its axes, inputs, outputs and no-fly zone from Resources/AxisMap/ZMAxis_D03.xml.
    /// </summary>
    [Collection("Axes")]
    public class AxesTests : AxesCardTests, IDisposable
    {
        /// <summary>
        /// Each address keeps its own user variables and inputs in zmcaux, which keeps this class
        /// apart from AxesBusTests.
        /// </summary>
        private const string CardIp = "127.0.0.11";

        public AxesTests() : base("Axes_1")
        {
        }

        public void Dispose()
        {
            axes.StopCheckAxisStatus();
            // Because the card is closed after every test, Start always calls Initialize, unlike
            // Ready in AxesBusTests.
            axes.Close();
            axes.IsEMGStop = false;
            axes._isPause = false;
            global::DriverLibrary.DeviceBase.IsEMGStop = false;
            // The tests raise inputs such as 1, 2 and the emergency input. An input left high
            // would carry into the next test.
            for (int i = 0; i < 4; i++)
                zmcaux.SetInputAt(CardIp, i, false);
        }

        /// <summary>Initializes the card and starts the status monitor the waits read, as the host does.</summary>
        private void Start()
        {
            Assert.True(axes.Initialize());
            axes.StartCheckAxisStatus();
        }

        /// <summary>
        /// Returns null for a name the unit does not have, as UnknownAxisNamesAreRefused shows.
        /// </summary>
        private HXAxis Axis(string name) => axes.GetAxisByType(name);

        [Fact]
        public void InitializeConnectsTheCardAndCloseRefusesLaterCalls()
        {
            Assert.True(axes.Initialize());
            Assert.True(axes.Connected);
            // This card has no heartbeat setting, so the flag goes to the controller as 0.
            Assert.Equal(0f, zmcaux.UserVarsAt(CardIp)["_reserveParam_2"]);

            axes.Close();
            Assert.False(axes.Connected);
            // Once closed, user variables, stop-all and pause all report false.
            Assert.False(axes.SetUserVar("Speed", 1));
            Assert.False(axes.StopMoveAll());
            Assert.False(axes.MovePause("X"));
        }

        [Fact]
        public void HomingZeroesTheAxes()
        {
            Start();
            Assert.True(axes.MoveAbsSingleSync(new[] { "X", "Z" }, new[] { 30f, 12f }));
            // Pump is homed along with X, Y and Z, but only those three positions are checked.
            Assert.True(axes.XYZHomeMove("X", "Y", "Z", "Pump"));
            Assert.Equal(new[] { 0f, 0f, 0f }, new[] { At("X"), At("Y"), At("Z") });
            Assert.True(Axis("Z").Status.IsHomed);

            Assert.True(axes.MoveAbsSingleSync("Y", 8));
            Assert.True(axes.HomeMove(new[] { "Y" }));
            Assert.Equal(0f, At("Y"));
        }

        [Fact]
        public void PointMovesStandWhereTheyAreSentAndStopMoveStopsThem()
        {
            Start();
            Assert.True(axes.MoveAbsSingleSync("X", 20));
            Assert.True(axes.MoveAbsSingleAsync("Y", 15));
            // One assert covers both conditions: Y stood still and the wait was not cancelled.
            Assert.True(axes.IsMoveStop(new[] { Axis("Y") }, out bool cancelled) && !cancelled);
            // X: 20 + 5 = 25, while Y stands at 15.
            Assert.True(axes.MoveRelSingleSync("X", 5));
            Assert.Equal(new[] { 25f, 15f }, new[] { At("X"), At("Y") });

            Assert.True(axes.MoveAbsSingleAsync("X", 150, 10));
            Assert.True(WaitFor(() => At("X") > 26));
            Assert.True(axes.StopMove(new[] { "X" }));
            float stopped = At("X");
            Thread.Sleep(200);
            // A stop anywhere in 26..140 that is unchanged 200 ms later shows X halted partway to
            // 150.
            Assert.InRange(stopped, 26f, 140f);
            Assert.Equal(stopped, At("X"));
        }

        [Fact]
        public void XYMovesGoAroundTheNoFlyZoneAndArcsFollowTheirCircle()
        {
            Start();
            Assert.True(axes.HomeMove(new[] { "X", "Y", "Z" }));
            Assert.True(axes.MoveToXY("X", "Y", 20, 50));
            // Straight to (80, 50) crosses the zone 40..60: the move goes by the safe points at Y 70.
            List<float[]> path = Track(() => axes.MoveToXY("X", "Y", 80, 50, 50), "X", "Y");
            // A sample with Y above 69 while X lies over the zone's 40..60 span (with a margin)
            // shows the path went over the zone, not through it.
            Assert.Contains(path, p => p[1] > 69 && p[0] > 35 && p[0] < 65);
            Assert.Equal(new[] { 80f, 50f }, new[] { At("X"), At("Y") });
            // A target inside the zone is refused.
            Assert.False(axes.MoveToXY("X", "Y", 50, 50));

            // 0 is success. The merged path passes (60, 20) and ends at (20, 20).
            Assert.Equal(0, axes.MergeMoveToXY("X", "Y", new[] { new Point3D { X = 60, Y = 20 }, new Point3D { X = 20, Y = 20 } }));
            Assert.True(axes.MoveToXYZ("X", "Y", "Z", 10, 10, 5));
            Assert.Equal(new[] { 10f, 10f, 5f }, new[] { At("X"), At("Y"), At("Z") });
            // The move ends at (20, 20, 10), which is the start of the timed move below.
            Assert.True(axes.MoveToXYZConcurrently("X", "Y", "Z", 20, 20, 10));

            // Merged moves keep the speed last set: 10 at 20/s takes half a second.
            Assert.True(axes.SetVelocity("X", 20f));
            Stopwatch watch = Stopwatch.StartNew();
            Assert.True(axes.MergeMoveToXYAsync("X", "Y", 30, 20));
            Assert.True(WaitFor(() => At("X") == 30));
            // X runs from 20 to 30, that is 10 units at 20/s, or 500 ms. The 450 bound leaves room
            // for timer slack.
            Assert.True(watch.ElapsedMilliseconds >= 450);

            // Arc from (30, 20) through (40, 30) to (50, 20): the circle about (40, 20) of radius 10.
            path = Track(() => axes.MoveToXYZCur("X", "Y", "Z", new[] { 40f, 30f, 10f }, new[] { 50f, 20f, 10f }, 30), "X", "Y");
            // A sample above Y 25 that lies within 0.5 of radius 10 shows the path bowed along the
            // arc instead of running straight along Y 20.
            Assert.Contains(path, p => p[1] > 25 && Math.Abs(Math.Sqrt((p[0] - 40) * (p[0] - 40) + (p[1] - 20) * (p[1] - 20)) - 10) < 0.5);
            Assert.Equal(new[] { 50f, 20f }, new[] { At("X"), At("Y") });
            // One circle about (40, 20), radius growing by 2, Z rising by 5.
            path = Track(() => axes.MoveToXYZSpiral("X", "Y", "Z", new[] { 40f, 20f }, 1, 2, 5, 30), "X", "Y", "Z");
            // Halfway round, X is near 40 - 11 = 29 and Z near 12.5. A sample with X below 31 and
            // Z between 12 and 13 shows the axes circled while rising.
            Assert.Contains(path, p => p[0] < 31 && p[2] > 12 && p[2] < 13);
            // Rounding to 3 places absorbs float error in the spiral's end point.
            Assert.Equal(new[] { 52f, 20f, 15f }, new[] { At("X"), At("Y"), At("Z") }.Select(v => (float)Math.Round(v, 3)));
        }

        [Fact]
        public void JogPauseStopsAndTheEmergencyStop()
        {
            Start();
            Assert.True(axes.MoveAbsSingleSync("X", 20));
            Assert.True(axes.MoveJog("X", 1));
            Assert.True(WaitFor(() => At("X") > 25));
            axes.StopJog("X");
            float jogged = At("X");
            Thread.Sleep(100);
            Assert.Equal(jogged, At("X"));

            // The target lies 20 beyond where the jog stopped.
            Assert.True(axes.MoveAbsSingleAsync("X", jogged + 20, 10));
            // The card pauses only an axis that its status monitor sees moving.
            Assert.True(WaitFor(() => At("X") > jogged && Axis("X").Status.IsMoving));
            Assert.True(axes.MovePause("X"));
            float paused = At("X");
            Thread.Sleep(200);
            Assert.Equal(paused, At("X"));
            Assert.True(axes.MoveResume("X"));
            // The resumed move still reaches jogged + 20.
            Assert.True(axes.IsMoveStop(new[] { Axis("X") }, out _));
            Assert.Equal(jogged + 20, At("X"));

            Assert.True(axes.StopMoveXYZ("X", "Y", "Z"));
            Assert.True(axes.StopMoveAll());
            Assert.True(global::DriverLibrary.DeviceBase.IsEMGStop);

            // This card passes 3, where the bus card passes 2. The emergency alarm is then reset
            // and must report success.
            EmergencyInputStopsTheJobsUntilItIsOff(CardIp, 3);
            Assert.True(axes.ResetEMGSignalAlarm());
        }

        [Fact]
        public void ServoStateIsSeenAndAlarmsClear()
        {
            Start();
            // Even the initial servo-on is awaited, because IsServoOn reflects what the monitor
            // has read.
            Assert.True(WaitFor(() => Axis("Y").IsServoOn()));
            Assert.True(axes.SevoOff("Y"));
            Assert.True(WaitFor(() => !Axis("Y").IsServoOn()));
            Assert.True(axes.SevoOn("Y"));
            Assert.True(WaitFor(() => Axis("Y").IsServoOn()));
            Assert.True(axes.ClearAlarm("Y"));

            // Past its soft limit of 100 Z stops at the limit; the alarm ends the wait and the move fails.
            Assert.True(axes.CheckPosIsInRange("Z", 100));
            Assert.False(axes.CheckPosIsInRange("Z", 150));
            Assert.False(axes.MoveAbsSingleSync("Z", 150));
            Assert.Equal(100f, At("Z"));
            Assert.True(Axis("Z").Status.IsAlarm);
            Assert.True(axes.ResetAxisAlarm());
            // After the reset, a move to 90 succeeds and leaves no alarm behind.
            Assert.True(axes.MoveAbsSingleSync("Z", 90));
            Assert.False(Axis("Z").Status.IsAlarm);
        }

        [Fact]
        public void UnknownAxisNamesAreRefused()
        {
            Start();
            Assert.Null(axes.GetAxisByType("Nope"));
            // The point moves pass the missing axis to the card, which throws.
            Assert.Throws<NullReferenceException>(() => axes.MoveAbsSingleSync("Nope", 5));
            Assert.Throws<NullReferenceException>(() => axes.MoveJog("Nope", 1));
            // The range check, pump, shaker and IO calls return false for a missing name rather
            // than throwing.
            Assert.False(axes.CheckPosIsInRange("Nope", 1));
            Assert.False(axes.MovePump(new[] { "Nope1" }, new float[] { 1 }, 50));
            Assert.False(axes.MoveShaker("Nope", 10f, 1f));
            Assert.False(axes.SetDO("Nope", true));
            Assert.False(axes.GetDI("Nope", out _));
        }

        [Fact]
        public void IoUserVariablesAndStatusLamps()
        {
            Start();
            Assert.True(axes.SetDO("AutoLamp", true));
            Assert.True(axes.GetDO("AutoLamp", out bool lamp) && lamp);
            // Reading with and without the third argument both report the output on.
            Assert.True(axes.GetDO("AutoLamp", out lamp, true) && lamp);
            Assert.True(axes.SetDO("AutoLamp", false));
            Assert.True(axes.GetDO("AutoLamp", out lamp, true) && !lamp);
            zmcaux.SetInputAt(CardIp, 2, true);
            Assert.True(axes.GetDI("Idle", out bool idle) && idle);

            var changed = new List<string>();
            // Records the Name of each HXDI that raises the event.
            global::DriverLibrary.SignalChangedEventHandler handler = (sender, e) => changed.Add(((global::DriverLibrary.HXDI)sender).Name);
            axes.SignalChanged += handler;
            Assert.True(axes.SetOperateDI("Start", "Stop"));
            zmcaux.SetInputAt(CardIp, 1, true);
            // Raising input 1 must produce an event from the input named Stop.
            Assert.True(axes.GetOperateDI("Start", "Stop"));
            axes.SignalChanged -= handler;
            Assert.Contains("Stop", changed);

            Assert.True(axes.SetUserVar("Speed", 42.5f));
            Assert.Equal(0, axes.card.ReadUserVar(0, "Speed", out float value));
            Assert.Equal(42.5f, value);
            Assert.True(axes.SetStatusLampConfig(7));
            var vars = zmcaux.UserVarsAt(CardIp);
            // Same variables as on the bus card, in a different order. Here the lamps are 10..13,
            // and _IdleSignalNo is 2, the input read as Idle above.
            Assert.Equal(new[] { 10f, 11f, 12f, 13f, 7f, 2f, 1f }, new[] { "Alarm", "Warn", "Auto", "MInit", "_MInitLEDTwinkle", "_IdleSignalNo", "_LEDEnableStatus" }.Select(n => vars[n]));
        }

        [Fact]
        public void PumpStrokesAndShakerTurns()
        {
            Start();
            // Each pump strokes out by its volume and back to 0.
            List<float[]> path = Track(() => axes.MovePump(new[] { "Pump左1", "Pump右2" }, new[] { 500f, 300f }, 5000), "Pump左1", "Pump右2");
            // Each peak equals its volume exactly, because 500 and 300 each fit in a single
            // stroke.
            Assert.Equal(new[] { 500f, 300f }, new[] { path.Max(p => p[0]), path.Max(p => p[1]) });
            Assert.Equal(new[] { 0f, 0f }, new[] { At("Pump左1"), At("Pump右2") });
            Assert.True(axes.GetDO("1-115", out bool valve, true) && !valve);
            // The left group first, then the right one with its own volume.
            path = Track(() => axes.MovePump2(new[] { "Pump左1", "Pump右2" }, new[] { 200f, 100f }, 5000, "", 0), "Pump左1", "Pump右2");
            Assert.Equal(new[] { 200f, 100f }, new[] { path.Max(p => p[0]), path.Max(p => p[1]) });

            // One turn a second (360/s) for half a second or so, then by position, then to an angle.
            float start = At("Shaker");
            // Rate 1 for 0.5 s is about 180 degrees. The 150..600 range allows for ramping and
            // timing.
            Assert.True(axes.MoveShaker("Shaker", 1f, 0.5f));
            float turned = At("Shaker");
            Assert.InRange(turned - start, 150f, 600f);
            Assert.True(axes.MoveShaker2("Shaker", 1f, 0.5f));
            // By position, half a turn is 180 degrees, exact to within 1.
            Assert.Equal(turned + 180, At("Shaker"), 1);
            // With 90 and 50, the shaker ends at the angle 90.
            Assert.True(axes.MoveShaker("Shaker", 90f, 50));
            Assert.Equal(90f, At("Shaker"));
        }

        [Fact]
        public void ChainedPressTriggersTheNextAxis()
        {
            Start();
            Assert.True(axes.MoveAbsSingleSync(new[] { "Z", "Pump" }, new[] { 0f, 0f }));
            // Z presses to 30, which starts Pump by 15; Z lifts to 5, then Pump goes to 2.
            List<float[]> path = Track(() => axes.MoveASynmoveSync(new[] { "Z", "Pump" }, new[] { 0f, 0f }, new[] { 30f, 0f }, new[] { 20f, 15f }, new[] { 5f, 2f }, new[] { 100, 100 }), "Z", "Pump");
            // The ranges leave room for sampling, which may miss the exact peaks of 30 and 15.
            Assert.InRange(path.Max(p => p[0]), 22f, 30f);
            Assert.InRange(path.Max(p => p[1]), 12f, 15f);
            // Each axis ends at its last value: Z at 5 and Pump at 2.
            Assert.Equal(new[] { 5f, 2f }, new[] { At("Z"), At("Pump") });
        }

        [Fact]
        public void NoFlyZoneGeometry()
        {
            // Reads the zone from the loaded settings only; the card is never initialized here.
            var zone = axes.card.NoFlyZonesCollect.Single();
            Assert.Equal(new[] { "X", "Y" }, zone.AxisName);
            // Rectangle(40, 40, 21, 21) covers 40..60 on both axes.
            var rect = new Rectangle(40, 40, 21, 21);
            // The results: 1 for lines that cross the zone, 0 for lines that miss it or start
            // inside it, and -1 for a line that ends inside it.
            Assert.Equal(1, axes.LineThroughRegion(rect, new Point(20, 50), new Point(80, 50), zone));
            Assert.Equal(1, axes.LineThroughRegion(rect, new Point(30, 55), new Point(55, 30), zone));
            Assert.Equal(1, axes.LineThroughRegion(rect, new Point(30, 30), new Point(70, 70), zone));
            Assert.Equal(0, axes.LineThroughRegion(rect, new Point(30, 39), new Point(39, 30), zone));
            Assert.Equal(0, axes.LineThroughRegion(rect, new Point(20, 50), new Point(20, 90), zone));
            Assert.Equal(-1, axes.LineThroughRegion(rect, new Point(20, 50), new Point(50, 50), zone));
            Assert.Equal(0, axes.LineThroughRegion(rect, new Point(50, 50), new Point(80, 50), zone));
            // CheckForDetour returns 0 here and gives back no detour points.
            Assert.Equal(0, axes.CheckForDetour("Y", "X", 80, 50, out var none));
            Assert.Null(none);
        }

        [Fact]
        public void GetAxisSetListsTheArmAxesOfTheUnit()
        {
            // Unit 2 lists eight names in this order, and each resolves to an axis.
            Assert.Equal(new[] { "ThetaDeg", "FrogLeg", "Rho", "Phi", "Z", "Omega2", "R", "Radial" }, axes.GetAxisSet(2).ToArray());
            Assert.All(axes.GetAxisSet(2), name => Assert.NotNull(axes.GetAxisByType(name)));
            Assert.Equal(6, axes.GetAxisSet(4).Count());
            // An unknown unit gives null, not an empty set.
            Assert.Null(axes.GetAxisSet(9));
        }

        [Fact]
        public void SimulatorModeLeavesTheCardAloneAndSwitchesBack()
        {
            // The unit's card is open, so a call that reached it would show there.
            Assert.True(axes.Initialize());
            // A second AxesComp for the unit named Axes, switched to simulator mode.
            AxesComp simulated = new AxesComp("Axes");
            simulated.SetSimulator(true);
            simulated.SetUserVar("Sim", 3);
            // The variable never shows up at the card address, so the simulated call did not reach
            // the controller.
            Assert.False(zmcaux.UserVarsAt(CardIp).ContainsKey("Sim"));

            simulated.SetSimulator(false);
            // Switching back gives the same card object that the test's axes holds.
            Assert.Same(axes.card, simulated.card);
        }
    }
}
