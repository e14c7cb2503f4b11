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
    /// The axes jobs on the sample unit's two motion cards (Axes_1 on ZMotionCard "Axes" at 127.0.0.11,
    /// Axes_2 on ZMotionCardBus "AxesBus" at 127.0.0.12), through the in-process ZMotion stand-in.
    /// The cards load no axes, inputs, outputs or zones: their loaders read hidden element names.
    /// </summary>
    [Collection("Axes")]
    public class AxesTests : IDisposable
    {
        private const string CardIp = "127.0.0.11";
        private readonly AxesComp axes = (AxesComp)ComponentsManager.Instance.ComponentDic["Axes_1"];

        public void Dispose()
        {
            axes.Close();
            axes.IsEMGStop = false;
            global::DriverLibrary.DeviceBase.IsEMGStop = false;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 3000)
                Thread.Sleep(20);
            return condition();
        }

        [Fact]
        public void InitializeConnectsTheCardAndCloseRefusesLaterCalls()
        {
            Assert.True(axes.Initialize());
            Assert.True(axes.Connected);
            // This card has no heartbeat setting, so the flag goes to the controller as 0.
            Assert.Equal(0f, zmcaux.UserVarsAt(CardIp)["_reserveParam_2"]);

            axes.Close();
            Assert.False(axes.Connected);
            Assert.False(axes.SetUserVar("Speed", 1));
            Assert.False(axes.StopMoveAll());
            Assert.False(axes.MovePause("X"));
        }

        [Fact]
        public void UserVariablesAndStatusLampsGoToTheController()
        {
            Assert.True(axes.Initialize());
            Assert.True(axes.SetUserVar("Speed", 42.5f));
            float value;
            Assert.Equal(0, axes.card.ReadUserVar(0, "Speed", out value));
            Assert.Equal(42.5f, value);

            Assert.True(axes.SetStatusLampConfig(7));
            var vars = zmcaux.UserVarsAt(CardIp);
            Assert.Equal(7f, vars["_MInitLEDTwinkle"]);
            Assert.Equal(1f, vars["_LEDEnableStatus"]);
            // The lamp outputs and IO are named by the hidden loader: none is found.
            Assert.False(vars.ContainsKey("Alarm"));
            Assert.False(axes.SetDO("AlarmLamp", true));
            Assert.False(axes.GetDI("Idle", out _));
            Assert.False(axes.SetOperateDI("Start", "Stop"));
        }

        [Fact]
        public void StopAllAndTheEmergencyStopChecks()
        {
            Assert.True(axes.Initialize());
            Assert.True(axes.SetUserVar("_FillCheck", 1));
            Assert.True(axes.ResetEMGSignalAlarm());
            Assert.Equal(0f, zmcaux.UserVarsAt(CardIp)["_FillCheck"]);
            // No input has the EMERGENCY function (the loader's names are hidden).
            Assert.False(axes.GetOperateDI_EMGSignal());
            Assert.False(axes.IsEMGStop);

            Assert.True(axes.StopMoveAll());
            Assert.True(global::DriverLibrary.DeviceBase.IsEMGStop);

            axes.IsEMGStop = true;
            Assert.False(axes.MoveJog("X", 1));
            Assert.False(axes.XYZHomeMove("X", "Y", "Z", "D"));
            Assert.False(axes.MoveAbsSingleSync("X", 5));
        }

        [Fact]
        public void AxisJobsStopAtTheHiddenAxisNames()
        {
            Assert.True(axes.Initialize());
            Assert.Empty(axes.Axes);
            Assert.Empty(axes.card.DIsCollect);
            Assert.Empty(axes.card.DOsCollect);
            Assert.Empty(axes.card.NoFlyZonesCollect);

            // An unknown axis name reaches the card as null: the card's own code throws.
            Assert.Throws<NullReferenceException>(() => axes.XYZHomeMove("X", "Y", "Z", "D"));
            Assert.Throws<NullReferenceException>(() => axes.MoveAbsSingleSync("X", 5));
            Assert.Throws<NullReferenceException>(() => axes.SevoOn("X"));
            Assert.Throws<NullReferenceException>(() => axes.MoveJog("X", 1));
            Assert.Throws<NullReferenceException>(() => axes.MoveASynmoveSync(new[] { "Z" }, new float[1], new float[1], new float[1], new float[1], new[] { 100 }));
            // XY/XYZ moves need a homing first; pump and shaker moves look the name up themselves.
            Assert.False(axes.MoveToXY("X", "Y", 1, 2));
            Assert.False(axes.MovePump(new[] { "P1" }, new float[] { 1 }, 50));
            Assert.False(axes.MoveShaker("S", 10f, 1f));
            Assert.False(axes.CheckPosIsInRange("X", 1));
        }

        [Fact]
        public void GetAxisSetListsTheArmAxesOfTheUnit()
        {
            Assert.Equal(new[] { "ThetaDeg", "FrogLeg", "Rho", "Phi", "Z", "Omega2", "R", "Radial" }, axes.GetAxisSet(2).ToArray());
            Assert.Equal(6, axes.GetAxisSet(4).Count());
            Assert.Null(axes.GetAxisSet(9));
        }

        [Fact]
        public void SimulatorModeRunsTheBaseCardAndSwitchesBack()
        {
            AxesComp simulated = new AxesComp("Axes");
            simulated.SetSimulator(true);
            Assert.Equal(typeof(global::DriverLibrary.CardBase), simulated.card.GetType());
            Assert.True(simulated.Initialize());
            Assert.True(simulated.Connected);
            Assert.False(zmcaux.UserVarsAt(CardIp).ContainsKey("Sim"));
            simulated.SetUserVar("Sim", 3);
            Assert.False(zmcaux.UserVarsAt(CardIp).ContainsKey("Sim"));

            simulated.SetSimulator(false);
            Assert.Same(axes.card, simulated.card);
        }
    }
}
