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
            return 0;
        }
    }
}
