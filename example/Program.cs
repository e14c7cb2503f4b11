using System;
using DriverManager;
using DriverManager.DriverLibrary;

namespace Example
{
    /// <summary>
    /// Does the host's part: builds the sample unit's devices and components and lists them.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            LogHelper.Configure(AppDomain.CurrentDomain.BaseDirectory + "log4net.config");
            ComponentsManager components = ComponentsManager.Instance;
            foreach (var device in DeviceManager.Instance.DeviceDic)
                Console.WriteLine("Device " + device.Key + ": " + device.Value.GetType().Name);
            foreach (var component in components.ComponentDic)
                Console.WriteLine("Component " + component.Key + ": " + component.Value.GetType().Name);

            // Axes: initialize Axes_1 (ZMotion stand-in at 127.0.0.11), start its status monitor, move X to 20.
            AxesComp axes = (AxesComp)components.ComponentDic["Axes_1"];
            bool axesOk = axes.Initialize();
            axes.StartCheckAxisStatus();
            axesOk &= axes.MoveAbsSingleSync("X", 20f) && axes.card.GetPosition(axes.GetAxisByType("X")) == 0;
            Console.WriteLine("Axes_1: initialize, move X to 20 " + axesOk + ", X at " + axes.GetAxisByType("X").Position);
            axes.StopCheckAxisStatus();
            axes.Close();

            // Axes_2 on the bus card (ZMotion stand-in at 127.0.0.12): move X to 25 (the moves wait on the status monitor).
            AxesComp bus = (AxesComp)components.ComponentDic["Axes_2"];
            bool busOk = bus.Initialize();
            bus.StartCheckAxisStatus();
            busOk = busOk && bus.MoveAbsSingleSync("X", 25f);
            var x = bus.GetAxisByType("X");
            bus.card.GetPosition(x);
            Console.WriteLine("Axes_2: initialized, moved X " + busOk + ", X at " + x.Position);
            bus.StopCheckAxisStatus();
            bus.Close();

            // Support: Support_1 on the Ebyte IO module (127.0.0.41) and the AAF FFU (127.0.0.43:8802) stand-ins.
            using (var io = new Devices.EbyteIoModule().Start())
            using (var ffu = new Devices.AafFfu().Start())
            {
                SupportsComp support = (SupportsComp)components.ComponentDic["Support_1"];
                int ffuSpeed = 0;
                bool lamp = false;
                bool supportOk = support.Initialize() && support.OpenFloodlight() && support.GetFloodlightStatus(1, out lamp)
                    && support.SetFFUSpeed(1, 50) && support.GetFFUSpeed(1, out ffuSpeed);
                Console.WriteLine("Support_1: initialized " + supportOk + ", floodlight on " + lamp + ", FFU speed read back " + ffuSpeed + " %");
                DeviceManager.Instance.DeviceDic["FFU"].Dispose();
                DeviceManager.Instance.DeviceDic["EbyteDAQ"].Dispose();
            }

            // Tips: Tips_1 on the ST1000 pipette (SOCON stand-in at 127.0.0.21): mount a tip, aspirate 100, dispense 40.
            TipsComp tips = (TipsComp)components.ComponentDic["Tips_1"];
            bool tipsOk = tips.Initialize() && tips.MountTip("Tip1") && tips.Aspirate(out _, "Tip1", 100f) && tips.Dispense(out _, "Tip1", 40f);
            Console.WriteLine("Tips_1: mount, aspirate 100, dispense 40 " + tipsOk + ", held " + tips.GetTipByType("Tip1").TipState.VolumePos);
            tips.Close();

            // Tips_2 on the SCM4 head (SOCON stand-in at 127.0.0.22): pick up tips at Z 50, aspirate 60, dispense 25 with T1.
            TipsComp scm4 = (TipsComp)components.ComponentDic["Tips_2"];
            bool scm4Ok = scm4.Initialize() && scm4.LoadTip(new[] { "T1", "T2" }, new[] { 50f, 50f }) && scm4.Aspirate(out _, "T1", 60f) && scm4.Dispense(out _, "T1", 25f);
            Console.WriteLine("Tips_2: pick up tips, aspirate 60, dispense 25 " + scm4Ok + ", T1 holds " + scm4.GetTipByType("T1").TipState.VolumePosTheoretical);
            scm4.Close();

            // Tips_3 on the SOCON XYZ gantry (SOCON stand-in at 127.0.0.23): move X and Y to 10, 20.
            TipsComp xyz = (TipsComp)components.ComponentDic["Tips_3"];
            bool xyzOk = xyz.Initialize() && xyz.MoveAbsXY("T1", 10f, 20f);
            Console.WriteLine("Tips_3: move XY " + xyzOk + ", X at " + xyz.GetAxisByType("X").CurPos + ", Y at " + xyz.GetAxisByType("Y").CurPos);
            xyz.Close();

            // Tips_5 on the Belbetor station (127.0.0.24:8802): aspirate 50, dispense 20; Tips_6 on the CALLAVIO pump (127.0.0.25:8802): aspirate 30, dispense 10.
            using (var station = (Devices.BelbetorStation)new Devices.BelbetorStation().Start())
            using (var pump = (Devices.CallavioPump)new Devices.CallavioPump().Start())
            {
                station.Channels[1].Tip = pump.Channels["0"].Tip = true;
                TipsComp belbetor = (TipsComp)components.ComponentDic["Tips_5"];
                bool belbetorOk = belbetor.Initialize() && belbetor.Aspirate(out _, new[] { "Tip1" }, new[] { 50f }) && belbetor.Dispense(out _, "Tip1", 20f);
                Console.WriteLine("Tips_5: aspirate 50, dispense 20 " + belbetorOk + ", station holds " + station.Channels[1].Volume);
                TipsComp callavio = (TipsComp)components.ComponentDic["Tips_6"];
                bool callavioOk = callavio.Initialize() && callavio.Aspirate(out _, "Tip1", 30f) && callavio.Dispense(out _, "Tip1", 10f);
                Console.WriteLine("Tips_6: aspirate 30, dispense 10 " + callavioOk + ", pump holds " + pump.Channels["0"].Volume);
                System.Threading.Thread.Sleep(50);
                belbetor.Close();
                callavio.Close();
            }

            // Grippers: Gripper_1 (HC gripper) on the HC servo drives stand-in (127.0.0.31:502): initialize, grip to 20.
            using (new Devices.HCServoDrives().Start())
            {
                GrippersComp gripper = (GrippersComp)components.ComponentDic["Gripper_1"];
                bool gripOk = gripper.Initialize() && gripper.Grip("Gripper1", 20);
                Console.WriteLine("Gripper_1: initialize, grip to 20 " + gripOk + ", grip axis at " + gripper.GetAxisByType("HCGrip").CurPos);
                gripper.Close();
            }

            // Tips_4 (MotionTips) on the Axes card: with a tip on its sensor (input 4), mount and aspirate 50 with the Pump axis.
            bool motionOk = axes.Initialize();
            axes.StartCheckAxisStatus();
            cszmcaux.zmcaux.SetInputAt("127.0.0.11", 4, true);
            TipsComp motion = (TipsComp)components.ComponentDic["Tips_4"];
            motionOk &= motion.Initialize() && motion.MountTip("Pump") && motion.Aspirate(out _, "Pump", 50f) && axes.card.GetPosition(axes.GetAxisByType("Pump")) == 0;
            Console.WriteLine("Tips_4: mount, aspirate 50 " + motionOk + ", pump at " + axes.GetAxisByType("Pump").Position);
            axes.StopCheckAxisStatus();
            axes.Close();
            return 0;
        }
    }
}
