using System;
using System.Collections.Generic;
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
    public class AxesBusTests : AxesCardTests, IDisposable
    {
        /// <summary>
        /// zmcaux keeps user variables and inputs per address, so the tests see the same controller
        /// state the card writes to and reads from.
        /// </summary>
        private const string CardIp = "127.0.0.12";

        /// <summary>
        /// Axes_2 selects the bus unit; AxesTests uses Axes_1 at a separate address, so the two
        /// classes never share controller variables.
        /// </summary>
        public AxesBusTests() : base("Axes_2")
        {
        }

        /// <summary>
        /// Unlike AxesTests.Dispose, this does not close the card, which is why Ready checks
        /// Connected before it initializes.
        /// </summary>
        public void Dispose()
        {
            axes.StopCheckAxisStatus();
            // Both the instance flag and the static DeviceBase flag are cleared. StopMoveAll sets
            // the static one, and a static value outlives the test instance, so a leftover true
            // would reach later tests in the collection.
            axes.IsEMGStop = false;
            axes._isPause = false;
            global::DriverLibrary.DeviceBase.IsEMGStop = false;
        }

        /// <summary>Connected, with the status monitor running (the moves wait on it); homed if asked.</summary>
        private void Ready(bool home = false)
        {
            // A test that closed the card gets it reopened here, and an open link is reused.
            if (!axes.Connected)
                Assert.True(axes.Initialize());
            // The monitor is started on every call, because Dispose stops it after each test.
            axes.StartCheckAxisStatus();
            if (home)
                Assert.True(axes.HomeMove(new[] { "X", "Y", "Z" }));
        }

        [Fact]
        public void InitializeLoadsTheCardSettingsAndTheMonitorWritesTheHeartbeat()
        {
            // IniBus's ready flag is not held by the controller's program: it reads as an error,
            // and Initialize goes on without the wait.
            var vars = zmcaux.UserVarsAt(CardIp);
            // Closing first makes Initialize run its connect path again. Removing both keys leaves
            // the ready flag absent.
            axes.Close();
            vars.Remove("Key16452");
            vars.Remove("Key16526");
            Assert.True(axes.Initialize());
            // Key16526 is still absent, so Initialize never wrote it when the ready flag could not
            // be read. In IniBusWaitsForTheReadyFlag the same key becomes 1.
            Assert.False(vars.ContainsKey("Key16526"));
            // The axes come in the order the unit's settings list them, pulse and bus axes mixed.
            Assert.Equal(new[] { "X", "Y", "Z", "左泵1", "右泵2", "Shaker" }, axes.Axes.Select(a => a.Name));
            Assert.Equal(300f, axes.GetAxisByType("X").PositiveSoftLimit);
            Assert.Equal(4, axes.DIs.Count);
            Assert.Equal(8, axes.DOs.Count);
            Assert.Equal("Zone1", axes.card.NoFlyZonesCollect.Single().Name);
            // IsHeartbeat 1 in TableInfo/AxisInfo.xml.
            Assert.Equal(1f, vars["_reserveParam_2"]);

            // Heartbeat is removed, so only a write by the monitor started next can make it appear
            // again.
            vars.Remove("Heartbeat");
            axes.StartCheckAxisStatus();
            Assert.True(WaitFor(() => vars.ContainsKey("Heartbeat")));
            axes.StopCheckAxisStatus();

            // After Close, every call that needs the controller returns false instead of acting.
            axes.Close();
            Assert.False(axes.Connected);
            Assert.False(axes.SetUserVar("Speed", 1));
            Assert.False(axes.StopMoveAll());
        }

        [Fact]
        public void IniBusWaitsForTheReadyFlag()
        {
            var vars = zmcaux.UserVarsAt(CardIp);
            axes.Close();
            // This time the ready flag is present but 0, so Initialize writes Key16526 = 1 and
            // then keeps polling.
            vars["Key16452"] = 0;
            vars.Remove("Key16526");
            Task<bool> initialize = Task.Run(() => axes.Initialize());
            Assert.True(WaitFor(() => vars.ContainsKey("Key16526")));
            Assert.Equal(1f, vars["Key16526"]);
            // If the task is still running after 200 ms, Initialize waits on the flag rather than
            // returning after its write.
            Thread.Sleep(200);
            Assert.False(initialize.IsCompleted);
            // Setting the flag to 1 releases the wait, and Initialize must then finish within 3 s
            // and report success.
            vars["Key16452"] = 1;
            Assert.True(initialize.Wait(3000));
            Assert.True(initialize.Result);
        }

        [Fact]
        public void HomingBringsTheAxesToZero()
        {
            Ready();
            // X and Shaker are moved off zero first, so the zero positions afterwards prove that
            // homing moved them.
            Assert.True(axes.MoveAbsSingleSync(new[] { "X", "Shaker" }, new[] { 30f, 90f }));
            Assert.True(axes.XYZHomeMove("X", "Y", "Z", "Shaker"));
            Assert.Equal(new[] { 0f, 0f, 0f, 0f }, new[] { "X", "Y", "Z", "Shaker" }.Select(At));
            Assert.True(axes.GetAxisByType("Shaker").Status.IsHomed);

            // A bus axis and a pulse axis homed by the card.
            Assert.True(axes.MoveAbsSingleSync(new[] { "Y", "左泵1" }, new[] { 20f, 500f }));
            // Here HomeMove homes both kinds of axis through the card, unlike XYZHomeMove above.
            Assert.True(axes.HomeMove(new[] { "Y", "左泵1" }));
            Assert.Equal(new[] { 0f, 0f }, new[] { At("Y"), At("左泵1") });
        }

        [Fact]
        public void AHomeTheControllerRefusesIsNotReportedHomed()
        {
            Ready();
            // The monitor is stopped before the handle is closed, and Close plus Ready later start
            // it again.
            axes.StopCheckAxisStatus();
            // The controller has dropped the link the card holds, so it refuses the pump's home calls.
            zmcaux.ZAux_Close(((VelroTec.ZMotionCardBus)axes.card).Handle);
            var pump = axes.GetAxisByType("左泵1");
            // The card's HomeMove returns a code rather than a bool, and a nonzero code is the
            // controller's refusal.
            Assert.NotEqual(0, axes.card.HomeMove(pump));
            // Connected again, the monitor sees the pump stand with no homing under way.
            axes.Close();
            Ready();
            Assert.True(axes.MoveAbsSingleSync("左泵1", 100));
            // The move succeeds, yet the pump is not reported homed, because the refused home
            // never completed.
            Assert.False(pump.Status.IsHomed);
        }

        [Fact]
        public void SingleAxisMovesStandWhereSentAndStopOnRequest()
        {
            Ready();
            Assert.True(axes.MoveAbsSingleSync("X", 40));
            Assert.Equal(40f, At("X"));
            // Relative move: 40 - 15 = 25.
            Assert.True(axes.MoveRelSingleSync("X", -15));
            Assert.Equal(25f, At("X"));
            // The async move returns once started. IsMoveStop blocks until the axis stands still
            // and reports cancelled = false for a move that reached its target.
            Assert.True(axes.MoveAbsSingleAsync("Y", 30));
            Assert.True(axes.IsMoveStop(new[] { axes.GetAxisByType("Y") }, out bool cancelled));
            Assert.False(cancelled);
            Assert.Equal(30f, At("Y"));

            Assert.True(axes.SetVelocity("Y", 50f));
            // The far target of 190 leaves time to catch Y past 35 and stop it partway.
            Assert.True(axes.MoveAbsSingleAsync("Y", 190, 10));
            Assert.True(WaitFor(() => At("Y") > 35));
            Assert.True(axes.StopMove(new[] { "Y" }));
            // The stop request also ends the wait on the axis, as cancelled.
            Assert.True(axes.IsMoveStop(new[] { axes.GetAxisByType("Y") }, out cancelled));
            Assert.True(cancelled);
            // The position is read twice, 200 ms apart. Equal readings show the axis really stands
            // still, and the 35..100 range shows it stopped well short of 190.
            float stopped = At("Y");
            Thread.Sleep(200);
            Assert.Equal(stopped, At("Y"));
            Assert.InRange(stopped, 35f, 100f);
        }

        [Fact]
        public void ATargetPastTheSoftLimitEndsInAnAlarmThatResetAxisAlarmClears()
        {
            Ready();
            // An unknown axis reaches the card as null, and the card's code throws.
            Assert.Throws<NullReferenceException>(() => axes.MoveAbsSingleSync("Nope", 5));

            // The controller stops the axis at its limit and flags it; the wait ends on the alarm.
            Assert.False(axes.MoveAbsSingleSync("X", 350));
            // 300 is X's PositiveSoftLimit, checked in the first test, so the axis stands exactly
            // at the limit.
            Assert.Equal(300f, At("X"));
            Assert.True(axes.GetAxisByType("X").Status.IsAlarm);
            // ResetAxisAlarm returns at once, but IsAlarm changes only when the status is read
            // again, hence the wait.
            Assert.True(axes.ResetAxisAlarm());
            Assert.True(WaitFor(() => !axes.GetAxisByType("X").Status.IsAlarm));
            // Once the alarm is cleared, a target inside the limit is accepted again.
            Assert.True(axes.MoveAbsSingleSync("X", 10));
            Assert.Equal(10f, At("X"));
        }

        [Fact]
        public void XYMovesGoAroundTheNoFlyZoneAndStayOutOfIt()
        {
            // Ready(true) homes X, Y and Z, so the XY moves start from a known point.
            Ready(true);
            Assert.True(axes.MoveToXY("X", "Y", 50, 60));
            Assert.Equal(new[] { 50f, 60f }, new[] { At("X"), At("Y") });

            // The straight line to (200, 60) crosses the zone (100..150, 40..80): the move goes
            // through its safe points (y 100) instead.
            List<float[]> path = Track(() => axes.MoveToXY("X", "Y", 200, 60), "Y");
            // Only Y is tracked, so p[0] is Y. Its peak near 100 shows the detour through the safe
            // points; a straight move would keep Y at 60.
            Assert.InRange(path.Max(p => p[0]), 90f, 100f);
            Assert.Equal(new[] { 200f, 60f }, new[] { At("X"), At("Y") });

            // A target inside a zone that stops on entry is refused.
            Assert.False(axes.MoveToXY("X", "Y", 120, 60));
            // X is still at 200, so the refused move never started.
            Assert.Equal(200f, At("X"));

            // MergeMoveToXY returns an int code, 0 on success. The two points run as one path that
            // ends at the last point.
            Assert.Equal(0, axes.MergeMoveToXY("X", "Y", new[] { new global::DriverLibrary.Point3D { X = 220, Y = 20 }, new global::DriverLibrary.Point3D { X = 240, Y = 30 } }));
            Assert.Equal(new[] { 240f, 30f }, new[] { At("X"), At("Y") });
        }

        [Fact]
        public void XYZMovesEndAtTheirTargets()
        {
            Ready(true);
            Assert.True(axes.MoveToXYZ("X", "Y", "Z", 20, 30, 10));
            Assert.Equal(new[] { 20f, 30f, 10f }, new[] { "X", "Y", "Z" }.Select(At));
            Assert.True(axes.MoveToXYZConcurrently("X", "Y", "Z", 40, 50, 20));
            Assert.Equal(new[] { 40f, 50f, 20f }, new[] { "X", "Y", "Z" }.Select(At));
            // MoveToXYZCur takes a middle point and an end point, and the axes finish on the end
            // point.
            Assert.True(axes.MoveToXYZCur("X", "Y", "Z", new[] { 50f, 60f, 20f }, new[] { 60f, 50f, 25f }));
            Assert.Equal(new[] { 60f, 50f, 25f }, new[] { "X", "Y", "Z" }.Select(At));
            // Whole circles: X and Y end where they began, Z rises by the height.
            Assert.True(axes.MoveToXYZSpiral("X", "Y", "Z", new[] { 50f, 50f }, 1, 0, 4));
            Assert.Equal(60f, At("X"), 2);
            Assert.Equal(50f, At("Y"), 2);
            Assert.Equal(29f, At("Z"), 2);
        }

        [Fact]
        public void JogPauseStopAllAndTheEmergencyInput()
        {
            Ready();
            Assert.True(axes.MoveAbsSingleSync("Y", 0));
            // MoveJog runs Y until StopJog. The reading 150 ms after the stop shows the axis no
            // longer moves.
            Assert.True(axes.MoveJog("Y", 1));
            Assert.True(WaitFor(() => At("Y") > 5));
            axes.StopJog("Y");
            float stopped = At("Y");
            Thread.Sleep(150);
            Assert.Equal(stopped, At("Y"));

            Assert.True(axes.MoveAbsSingleSync("X", 0));
            Assert.True(axes.MoveAbsSingleAsync("X", 100, 20));
            // The pause is sent only once the monitor reports X moving.
            Assert.True(WaitFor(() => axes.GetAxisByType("X").Status.IsMoving));
            Assert.True(axes.MovePause("X"));
            float paused = At("X");
            Thread.Sleep(150);
            Assert.Equal(paused, At("X"));
            // After the resume, the same move carries on to its target of 100.
            Assert.True(axes.MoveResume("X"));
            Assert.True(axes.IsMoveStop(new[] { axes.GetAxisByType("X") }, out _));
            Assert.Equal(100f, At("X"));

            // Z starts a slow move to 90 and is cut short by the stops. StopMoveAll also sets the
            // static DeviceBase.IsEMGStop, which Dispose clears.
            Assert.True(axes.MoveAbsSingleAsync("Z", 90, 10));
            Assert.True(axes.StopMoveXYZ("X", "Y", "Z"));
            Assert.True(axes.StopMoveAll());
            Assert.True(global::DriverLibrary.DeviceBase.IsEMGStop);
            Assert.True(At("Z") < 90);

            // The base-class helper takes this card's address and a number that differs per card
            // (Axes_1 passes 3).
            EmergencyInputStopsTheJobsUntilItIsOff(CardIp, 2);
        }

        [Fact]
        public void ServoOffAndOnReachTheControllerAndClearAlarmResetsTheDrive()
        {
            Ready();
            var x = axes.GetAxisByType("X");
            Assert.True(axes.SevoOff("X"));
            // Servo state comes from the monitor's reads, so each change is awaited rather than
            // checked at once.
            Assert.True(WaitFor(() => !x.IsServoOn()));
            Assert.True(axes.SevoOn("X"));
            Assert.True(WaitFor(() => x.IsServoOn()));
            Assert.True(axes.ClearAlarm("X"));
        }

        [Fact]
        public void OutputsInputsUserVariablesAndStatusLamps()
        {
            Ready();
            // The inputs are read here only, not by the monitor as well.
            axes.StopCheckAxisStatus();
            Assert.True(axes.SetDO("AlarmLamp", true));
            Assert.True(axes.GetDO("AlarmLamp", out bool lamp, true));
            Assert.True(lamp);
            Assert.True(axes.SetDO("AlarmLamp", false));
            // An output name not in the unit's list returns false and does not throw.
            Assert.False(axes.SetDO("Nope", true));
            // On this card input 3 reads as Idle; Axes_1 uses input 2. The input is cleared again
            // right after.
            zmcaux.SetInputAt(CardIp, 3, true);
            Assert.True(axes.GetDI("Idle", out bool idle));
            Assert.True(idle);
            zmcaux.SetInputAt(CardIp, 3, false);

            // Counts SignalChanged raises. The handler is removed in finally, so it never outlives
            // the test even when an assert fails.
            int changes = 0;
            global::DriverLibrary.SignalChangedEventHandler changed = (s, e) => changes++;
            axes.SignalChanged += changed;
            try
            {
                // Each GetOperateDI call raises one event per change of input 1, so the count goes
                // from 1 to 2 as the input rises and then falls.
                Assert.True(axes.SetOperateDI("Start", "Stop"));
                zmcaux.SetInputAt(CardIp, 1, true);
                Assert.True(axes.GetOperateDI("Start", "Stop"));
                Assert.Equal(1, changes);
                zmcaux.SetInputAt(CardIp, 1, false);
                Assert.True(axes.GetOperateDI("Start", "Stop"));
                Assert.Equal(2, changes);
            }
            finally
            {
                axes.SignalChanged -= changed;
            }

            Assert.True(axes.SetUserVar("Speed", 42.5f));
            // ReadUserVar returns 0 on success. Reading back through the card shows the value
            // reached the controller.
            Assert.Equal(0, axes.card.ReadUserVar(0, "Speed", out float speed));
            Assert.Equal(42.5f, speed);
            // SetStatusLampConfig(7) writes this whole set of variables. The lamp numbers are this
            // unit's own (Axes_1 has 10..13), and the 7 lands in _MInitLEDTwinkle.
            Assert.True(axes.SetStatusLampConfig(7));
            var vars = zmcaux.UserVarsAt(CardIp);
            Assert.Equal(new[] { 0f, 1f, 2f, 3f, 3f, 7f, 1f }, new[] { "Alarm", "Warn", "Auto", "MInit", "_IdleSignalNo", "_MInitLEDTwinkle", "_LEDEnableStatus" }.Select(n => vars[n]));
        }

        [Fact]
        public void PumpStrokesMeterTheVolumesAndShakersTurn()
        {
            Ready();
            var pumps = new[] { "左泵1", "右泵2" };
            // 12000 is more than one stroke for the left pump, so it pumps in several strokes and
            // the sampled peak stays at or below 10000; 3000 fits in one stroke.
            List<float[]> path = Track(() => axes.MovePump(pumps, new[] { 12000f, 3000f }, 50000), pumps);
            // Sampled: the first stroke of each pump (at most 10000) is its highest point.
            Assert.InRange(path.Max(p => p[0]), 9000f, 10000f);
            Assert.InRange(path.Max(p => p[1]), 2500f, 3000f);
            // Both pumps are back at 0 after their last stroke, and output 1-115 ends off.
            Assert.Equal(new[] { 0f, 0f }, pumps.Select(At));
            Assert.True(axes.GetDO("1-115", out bool valve, true));
            Assert.False(valve);

            // Grouped left then right: the right pump gets the second volume.
            path = Track(() => axes.MovePump2(pumps, new[] { 2000f, 4000f }, 50000, "", 0), pumps);
            Assert.InRange(path.Max(p => p[0]), 1500f, 2000f);
            Assert.InRange(path.Max(p => p[1]), 3500f, 4000f);

            // One turn a second (360 a second) for a second, then 2 turns by position.
            float start = At("Shaker");
            Assert.True(axes.MoveShaker("Shaker", 1f, 1f));
            Assert.InRange(At("Shaker") - start, 300f, 600f);
            start = At("Shaker");
            Assert.True(axes.MoveShaker2("Shaker", 1f, 2f));
            // Two turns by position: start + 2 × 360 = start + 720.
            Assert.Equal(start + 720f, At("Shaker"), 2);
            // With 90 and 50, the shaker ends at the angle 90.
            Assert.True(axes.MoveShaker("Shaker", 90f, 50));
            Assert.Equal(90f, At("Shaker"));
        }

        [Fact]
        public void ChainedPressTriggersEachNextAxis()
        {
            Ready();
            Assert.True(axes.MoveAbsSingleSync(new[] { "Z", "Y" }, new[] { 0f, 0f }));
            // The chained press runs on a task, so the test can bound its time with Wait(10000).
            Task<bool> press = Task.Run(() => axes.MoveASynmoveSync(new[] { "Z", "Y" }, new[] { 0f, 0f }, new[] { 30f, 0f },
                new[] { 20f, 40f }, new[] { 5f, 10f }, new[] { 100, 100 }));
            Assert.True(press.Wait(10000));
            Assert.True(press.Result);
            // Each axis ends at the last value given for it: Z at 5 and Y at 10.
            Assert.Equal(new[] { 5f, 10f }, new[] { At("Z"), At("Y") });
        }
    }
}
