using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Devices;
using DriverManager.DriverLibrary;
using DriverManager.HXGripper_DH;
using DriverManager.HXGripper_RM;
using Xunit;

namespace DriverManager.Tests
{
    /// <summary>
    /// One gripper of the sample unit: its component, gripper and axis names, its stand-in and grip axis there.
    /// </summary>
    public sealed class GripperCase
    {
        public string Component, Gripper, GripAxis;
        public float Limit, Scale;
        public ModbusTcpSlave Device;
        public SimAxis Jaw;
        public GrippersComp Comp => (GrippersComp)ComponentsManager.Instance.ComponentDic[Component];
    }

    /// <summary>
    /// Starts the HC, DH and RM stand-ins, then initializes and homes the three grippers once.
    /// </summary>
    public sealed class GrippersFixture : IDisposable
    {
        public readonly HCServoDrives Hc = new HCServoDrives();
        public readonly DHGripperDevice Dh = new DHGripperDevice();
        public readonly RMGripperDevice Rm = new RMGripperDevice();
        public readonly GripperCase[] Cases;

        public GrippersFixture()
        {
            Hc.Start();
            Dh.Start();
            Rm.Start();
            Cases = new[]
            {
                new GripperCase { Component = "Gripper_1", Gripper = "Gripper1", GripAxis = "HCGrip", Limit = 80, Scale = 1000, Device = Hc, Jaw = Hc.Axis(1) },
                new GripperCase { Component = "Gripper_2", Gripper = "GripperDH1", GripAxis = "DHGrip", Limit = 100, Scale = 10, Device = Dh, Jaw = Dh.Grip },
                new GripperCase { Component = "Gripper_3", Gripper = "GripperRM1", GripAxis = "RMGrip", Limit = 30, Scale = 1, Device = Rm, Jaw = Rm.Jaw },
            };
            Assert.Equal(new[] { true, true, true }, Each(g => g.Comp.Initialize() && g.Comp.HomeMove(g.Gripper, 10)));
        }

        /// <summary>
        /// Runs job on the three grippers at once; returns its results in order.
        /// </summary>
        public bool[] Each(Func<GripperCase, bool> job)
        {
            var results = new bool[Cases.Length];
            var threads = Cases.Select((g, i) => new Thread(() => results[i] = job(g))).ToArray();
            Array.ForEach(threads, t => t.Start());
            Array.ForEach(threads, t => t.Join());
            return results;
        }

        public void Dispose()
        {
            // Closing the HC and RM buses ends their status polls; the DH bus's poll is stopped on its own.
            foreach (var g in Cases)
                g.Comp.gripper.Close();
            ((DHDriverBus)DeviceManager.Instance.DeviceDic["DHDriver"]).StopCheckAxisStatus();
            Hc.Dispose();
            Dh.Dispose();
            Rm.Dispose();
        }
    }

    [Collection("Grippers")]
    public class GrippersTests : IClassFixture<GrippersFixture>
    {
        private static readonly bool[] All = { true, true, true };
        private readonly GrippersFixture _f;

        public GrippersTests(GrippersFixture fixture)
        {
            _f = fixture;
        }

        /// <summary>
        /// A grip target at least 25 away from where the jaws stand.
        /// </summary>
        private static float Far(GripperCase g) => g.Jaw.Pos / g.Scale > g.Limit / 2 ? 1 : g.Limit - 5;

        /// <summary>
        /// Starts a slow grip (1 % speed) to target on its own thread; the getter waits for its result and duration in seconds.
        /// </summary>
        private static Func<Tuple<bool, double>> SlowGrip(GripperCase g, float target)
        {
            Tuple<bool, double> result = null;
            var watch = Stopwatch.StartNew();
            var thread = new Thread(() => result = Tuple.Create(g.Comp.Grip(g.Gripper, target, 1, 0, 30), watch.Elapsed.TotalSeconds));
            thread.Start();
            return () => { thread.Join(); return result; };
        }

        /// <summary>
        /// Whether, within 5 s, the gripper runs a grip and its jaw moves towards target.
        /// </summary>
        private static bool GripRuns(GripperCase g, float target)
        {
            return Poll.Until(() => g.Comp.gripper.IsRunning && g.Jaw.Moving && g.Jaw.Target == target * g.Scale);
        }

        [Fact]
        public void InitializeConnectedAndClose()
        {
            Assert.Equal(All, _f.Each(g =>
            {
                g.Comp.Close();
                return g.Comp.Initialize() && g.Comp.Connected;
            }));
            // The RM bus polls its status only from a homing on.
            Assert.True(_f.Cases[2].Comp.HomeMove("GripperRM1", 10));
        }

        [Fact]
        public void HomeMoveAndHomeMoveSingleAxisReturnTheJawsToZero()
        {
            Assert.Equal(All, _f.Each(g => g.Comp.Grip(g.Gripper, 10) && g.Comp.HomeMove(g.Gripper, 10) && !g.Comp.gripper.IsRunning && g.Jaw.Pos == 0
                && g.Comp.Grip(g.Gripper, 5) && g.Comp.HomeMoveSingleAxis(g.GripAxis, 10) && g.Jaw.Pos == 0));
        }

        [Fact]
        public void AStopDuringAHomingFailsTheHoming()
        {
            // DH and RM; the DH bus waits 1 s before it polls the homing, so its stop may come once the jaw is home.
            foreach (var g in new[] { _f.Cases[1], _f.Cases[2] })
            {
                Assert.True(g.Comp.Grip(g.Gripper, 25));
                bool homed = true;
                var home = new Thread(() => homed = g.Comp.HomeMove(g.Gripper, 10));
                home.Start();
                Assert.True(Poll.Until(() => (g.Jaw.Moving || g.Device == _f.Dh) && g.Jaw.Target == 0) && g.Comp.StopMove(new[] { g.GripAxis }));
                home.Join();
                Assert.False(homed);
                Assert.True(g.Comp.HomeMove(g.Gripper, 10));
            }
        }

        [Fact]
        public void GripAndRotateMoveTheAxesToTheTargets()
        {
            // RM has no rotary axis.
            Assert.Equal(All, _f.Each(g => g.Comp.Grip(g.Gripper, 20) && g.Jaw.Pos == 20 * g.Scale && (g.Scale == 1 || g.Comp.Rotate(g.Gripper, 90))));
            Assert.Equal(9000, _f.Hc.Axis(2).Pos);
            Assert.Equal(90, _f.Dh.Rotary.Pos);
            // RM: a grip with a force moves to 3 short of the target, then pushes the rest.
            Assert.True(_f.Cases[2].Comp.Grip("GripperRM1", 25, 100, 20));
            Assert.Equal(25, _f.Rm.Jaw.Pos, 3);
        }

        [Fact]
        public void StopMoveAndStopMoveAllEndTheWaitOfARunningGrip()
        {
            Assert.Equal(All, _f.Each(g =>
            {
                float target = Far(g);
                var grip = SlowGrip(g, target);
                bool stopped = GripRuns(g, target) && g.Comp.StopMove(new[] { g.GripAxis });
                var first = grip();
                // The DH stop halts only a rotary axis, so its jaw goes on to the first target: the second grip has its own.
                target += target == 1 ? 1 : -1;
                grip = SlowGrip(g, target);
                stopped &= GripRuns(g, target) && g.Comp.StopMoveAll();
                var second = grip();
                return stopped && first.Item2 < 5 && second.Item2 < 5;
            }));
        }

        [Fact]
        public void CheckObjectInHandSeesAnObjectInTheJaws()
        {
            Assert.Equal(All, _f.Each(g => g.Comp.Grip(g.Gripper, 0)));
            _f.Hc.Axis(1).Object = 30000;
            _f.Dh.Grip.Object = 300;
            _f.Rm.Jaw.Object = 23;
            bool[] held, released;
            try
            {
                // RM grips with a force: a push.
                held = _f.Each(g => g.Comp.Grip(g.Gripper, g.Limit - 5, 100, g.Scale == 1 ? 20 : 0)
                    && g.Jaw.Pos == g.Jaw.Object && g.Comp.CheckObjectInHand(g.Gripper, true, out bool check) && check);
                // The DH bus polls where its jaw stands, short of the target.
                Assert.True(Poll.Until(() => _f.Cases[1].Comp.GetAxisByType("DHGrip").CurPos == 30));
            }
            finally
            {
                Array.ForEach(_f.Cases, g => g.Jaw.Object = null);
            }
            // A check may still see the state polled before the object left: ask again, for at most 5 s.
            released = _f.Each(g => Poll.Until(() => g.Comp.CheckObjectInHand(g.Gripper, false, out bool check) && check));
            Assert.Equal(All.Concat(All), held.Concat(released));
        }

        [Fact]
        public void GripFailsOnAnExceptionReplyAndWorksAfterALostLink()
        {
            Assert.Equal(All, _f.Each(g =>
            {
                g.Device.ExceptionCode = 4;
                bool refused = !g.Comp.Grip(g.Gripper, 10);
                g.Device.ExceptionCode = 0;
                g.Device.DropConnections();
                // A grip that comes while the bus's status poll is reconnecting is refused: the link is back within the wait.
                bool works = g.Comp.Grip(g.Gripper, 15) || Poll.Until(() => g.Comp.Connected) && g.Comp.Grip(g.Gripper, 15);
                return refused && works && g.Jaw.Pos == 15 * g.Scale && g.Comp.Connected;
            }));
        }

        [Fact]
        public void GripTimesOutAndAnHcDriveAlarmEndsTheWait()
        {
            Assert.Equal(All, _f.Each(g => !g.Comp.Grip(g.Gripper, Far(g), 1, 0, 1) && g.Comp.StopMoveAll()));

            var hc = _f.Cases[0];
            float target = Far(hc);
            var grip = SlowGrip(hc, target);
            Assert.True(GripRuns(hc, target));
            _f.Hc.SetHolding(1, 18030, 1);
            var result = grip();
            _f.Hc.SetHolding(1, 18030, 0);
            Assert.False(result.Item1);
            Assert.True(result.Item2 < 10);
            Assert.True(Poll.Until(() => !hc.Comp.GetAxisByType("HCGrip").AxisState.IsServoAlarm));
        }

        [Fact]
        public void AGripperMissingFromItsSettingsLoadsNoGrippers()
        {
            Assert.Empty(new HXGripper_HC.HCGripper("NoSuchGripper").GrippersCollect);
            Assert.Empty(new DHGripper("NoSuchGripper").GrippersCollect);
            Assert.Empty(new RMGripper("NoSuchGripper").GrippersCollect);
        }

        [Fact]
        public void CheckPosIsInRangeRefusesPositionsOutsideTheLimits()
        {
            Assert.Equal(All, _f.Cases.Select(g => g.Comp.CheckPosIsInRange(g.GripAxis, g.Limit) && g.Comp.CheckPosIsInRange(g.GripAxis, 0)
                && !g.Comp.CheckPosIsInRange(g.GripAxis, g.Limit + 0.1f) && !g.Comp.CheckPosIsInRange(g.GripAxis, -0.1f)
                && !g.Comp.CheckPosIsInRange("NoSuchAxis", 1)));
        }

        [Fact]
        public void SetSimulatorRunsJobsWithoutTheDevice()
        {
            var rm = _f.Cases[2].Comp;
            double before = _f.Rm.Jaw.Pos;
            rm.SetSimulator(true);
            try
            {
                rm.Grip("GripperRM1", 12);
                Assert.Equal(before, _f.Rm.Jaw.Pos);
            }
            finally
            {
                rm.SetSimulator(false);
            }
            Assert.IsType<RMGripper>(rm.gripper);
        }
    }
}
