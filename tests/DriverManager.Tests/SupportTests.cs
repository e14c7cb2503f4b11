/*
 * Exercises the sample unit's support component end to end by calling SupportsComp methods and
 * checking their return values against the IO module's coils, registers and inputs, or against the
 * speed held by the FFU object. SupportFixture is shared by the whole class. It starts both device
 * objects, runs pending finalizers, then initializes the component taken from ComponentsManager.
 * Its Dispose stops both drivers' status polling before closing the support's link and disposing
 * the devices. Tests that alter a device's behaviour (a non-latching coil, a silent FFU, simulator
 * mode, an alarm input, an event handler) undo it in finally, because every later test sees the
 * same objects.
 */
using System;
using Devices;
using DriverLibrary;
using DriverManager.DriverLibrary;
using DriverManager.FFU_AAF;
using DriverManager.HXSupport_EbyteDAQ;
using Xunit;

namespace DriverManager.Tests
{
    /// <summary>
    /// The sample unit's support component, initialized once against the IO module and FFU stand-ins.
    /// </summary>
    public sealed class SupportFixture : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so both device objects are already
        /// started when Comp.Initialize is called; the component is looked up by name, not created.
        /// </summary>
        public readonly EbyteIoModule Io = (EbyteIoModule)new EbyteIoModule().Start();
        public readonly AafFfu Ffu = (AafFfu)new AafFfu().Start();
        public readonly SupportsComp Comp = (SupportsComp)ComponentsManager.Instance.ComponentDic["Support_1"];

        public SupportFixture()
        {
            // A SupportsComp left by another test disposes the shared device when finalized: let that happen first.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.True(Comp.Initialize());
        }

        public void Dispose()
        {
            ((EbyteDAQDriverBus)DeviceManager.Instance.DeviceDic["EbyteDAQ"]).StopCheckIOStatus();
            ((AAFFFU)DeviceManager.Instance.DeviceDic["FFU"]).StopCheckStatus();
            Comp.support.Close();
            Io.Dispose();
            Ffu.Dispose();
        }
    }

    /// <summary>
    /// SupportsComp (lamps, FFU, anemograph, alarm) and DistaneMeasuresComp on the sample unit.
    /// </summary>
    [Collection("Support")]
    public class SupportTests : IClassFixture<SupportFixture>
    {
        private readonly SupportFixture f;

        public SupportTests(SupportFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void LampsSwitchAndReportTheirState()
        {
            Assert.True(f.Comp.OpenFloodlight());
            Assert.True(f.Comp.OpenSterilizingLamp());
            // Both lamps are opened, then only the floodlight is closed, so the status calls must
            // read false for it and true for the sterilizing lamp.
            Assert.True(f.Comp.CloseFloodlight());
            Assert.True(f.Comp.GetFloodlightStatus(1, out bool flood));
            Assert.True(f.Comp.GetSterilizingLampStatus(1, out bool lamp));
            Assert.False(flood);
            Assert.True(lamp);
            Assert.True(f.Io.GetCoil(1, 1));
            // The lamp is switched off at the end so the shared IO module starts the next test
            // with that coil clear.
            Assert.True(f.Comp.CloseSterilizingLamp());
        }

        [Fact]
        public void FfuSwitchesAndItsSpeedGoesThroughTheAafUnit()
        {
            Assert.True(f.Comp.OpenFFU());
            // The && chain reads the coil only when the status call succeeded and reported on.
            Assert.True(f.Comp.GetFFUStatus(1, out bool on) && on && f.Io.GetCoil(1, 2));
            Assert.True(f.Comp.SetFFUSpeed(1, 40));
            // The two values are pinned separately: the FFU object ends at 100 after a request of
            // 40, while GetFFUSpeed reports the 40.
            Assert.Equal(100, f.Ffu.Speed);
            Assert.True(f.Comp.GetFFUSpeed(1, out int speed));
            Assert.Equal(40, speed);
            Assert.True(f.Comp.CloseFFU());
        }

        [Fact]
        public void WithoutAnFfuNamedTheSpeedGoesToTheDaqRegister()
        {
            // The unit's SoftwareInfo settings have no entry for this name, so it names no FFU.
            var support = new EbyteDAQSupport("SupportWithoutFfu");
            Assert.Equal(0, support.Initial());
            Assert.Equal(0, support.Open());
            Assert.Equal(0, support.SetFFUSpeed(1, 50));
            // The register is read straight from the IO module, bypassing the support class.
            Assert.Equal(2047, f.Io.GetHolding(2, 500));
            Assert.Equal(0, support.GetFFUSpeed(1, out int speed));
            // The read-back is 0 although 50 was set.
            Assert.Equal(0, speed);
        }

        [Fact]
        public void AnemographScalesTheAnalogInput()
        {
            f.Io.SetInput(1, 100, 12000);
            // 12000 on input (1, 100) must come back as exactly 7625; the comparison is exact, so
            // any change to the scaling fails here.
            Assert.True(Poll.Until(() => f.Comp.GetAnemograph(1, out float value) && value == 7625f));
        }

        [Fact]
        public void AlarmInputChangeReachesAHandlerAddedAfterInitialize()
        {
            object sender = null;
            SignalChangedEventHandler handler = (s, e) => sender = s;
            f.Comp.SignalChanged += handler;
            try
            {
                f.Io.SetDiscrete(1, 0, true);
                Assert.True(Poll.Until(() => sender != null));
                // The cast throws InvalidCastException if the event was raised by something other
                // than an HXDI.
                Assert.Equal("AlarmStatus", ((HXDI)sender).Name);
                Assert.True(f.Comp.GetFFUAlarmStatus(1, out bool alarm) && alarm);
            }
            finally
            {
                f.Comp.SignalChanged -= handler;
                f.Io.SetDiscrete(1, 0, false);
            }
        }

        [Fact]
        public void ALampWhoseCoilDoesNotLatchIsRefused()
        {
            // Coil 0 is the one the simulator test reads after OpenFloodlight; -1 in the finally
            // block restores latching for every coil.
            f.Io.NotLatchingCoil = 0;
            try
            {
                Assert.False(f.Comp.OpenFloodlight());
                Assert.True(f.Comp.GetFloodlightStatus(1, out bool on));
                Assert.False(on);
            }
            finally
            {
                f.Io.NotLatchingCoil = -1;
            }
        }

        [Fact]
        public void AnIoModuleMissingFromTheAxisFileHasNoLinkToOpen()
        {
            // The using block disposes the bus even though Initial returns -1.
            using (var bus = new EbyteDAQDriverBus("NoSuchModule"))
                Assert.Equal(-1, bus.Initial());
        }

        [Fact]
        public void AnFfuThatDoesNotAnswerFailsTheSpeedAfterTheWait()
        {
            f.Ffu.Silent = true;
            try
            {
                Assert.False(f.Comp.SetFFUSpeed(1, 60));
            }
            finally
            {
                f.Ffu.Silent = false;
            }
        }

        [Fact]
        public void SimulatorModeLeavesTheIoModuleUntouchedAndSwitchesBack()
        {
            f.Comp.SetSimulator(true);
            try
            {
                f.Comp.OpenFloodlight();
                Assert.False(f.Io.GetCoil(1, 0));
            }
            finally
            {
                f.Comp.SetSimulator(false);
            }
            // Switching back must restore an EbyteDAQSupport as the component's support object.
            Assert.IsType<EbyteDAQSupport>(f.Comp.support);
        }

        [Fact]
        public void DistanceJobsStopAtTheBusThatHasNoAddress()
        {
            var comp = (DistaneMeasuresComp)ComponentsManager.Instance.ComponentDic["DistanceMeasurer_1"];
            // The bus's settings path, XPaths and attribute names are hidden: it reads no address, so its
            // Initial makes no connecter and the Open that follows throws.
            Assert.Throws<NullReferenceException>(() => comp.Initialize());
            // After the failed Initialize, GetDistance returns false rather than throwing.
            Assert.False(comp.GetDistance("Laser1", out _));
        }
    }
}
