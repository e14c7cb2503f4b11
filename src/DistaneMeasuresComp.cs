/*
 * Wraps a distance-measuring device, which is taken by name from the DeviceManager singleton's
 * device dictionary or, in simulation, is a newly built DistaneMeasureBase. The constructor binds
 * the named device and copies its connection state, and SetSimulator can swap the device object
 * later. Initialize runs Initial, then Open, and reports the combined result. GetDistance finds a
 * sub-device by name and asks the current device for a sampled reading. Close and Dispose release
 * whichever device object is current.
 */
using DriverLibrary;
using System;
using System.Linq;

namespace DriverManager
{
    /// <summary>
    /// 距离测量组件类
    /// </summary>
    public class DistaneMeasuresComp : ComponentBase, IDisposable
    {
        /// <summary>
        /// 获取或设置是否已模拟
        /// </summary>
        public bool IsSimulator { get; set; }
        public bool IsEMGStop { set; get; }
        /// <summary>
        /// 设备名称
        /// </summary>
        string _devicName;

        /// <summary>
        /// 获取或设置距离测量
        /// </summary>
        public DistaneMeasureBase distaneMeasure;

        /// <summary>
        /// Guards Dispose so the release work runs at most once.
        /// </summary>
        bool disposed;

        /// <summary>
        /// 初始化 DistaneMeasuresComp 类
        /// </summary>
        private DistaneMeasuresComp()
        {
            IsSimulator = false;
            distaneMeasure = null;
            _devicName = "";
            IsEMGStop = false;
            disposed = false;
        }
        /// <summary>
        /// 初始化 DistaneMeasuresComp 类
        /// </summary>
        public DistaneMeasuresComp( string deviceName)
        {
            IsSimulator = false;
            IsEMGStop = false;
            disposed = false;
            _devicName = deviceName;
            // If the entry is not a DistaneMeasureBase, the cast yields null and the next line
            // throws when reading Connected.
            distaneMeasure = Singleton<DriverLibrary.DeviceManager>.Instance.DeviceDic[deviceName] as DistaneMeasureBase;
            _connected = distaneMeasure.Connected;
        }
        /// <summary>
        /// 设置模拟器的状态
        /// </summary>
        /// <param name="isSimulator">真以配置为模拟器，假以将模拟器设置为设备配置</param>
        public void SetSimulator(bool isSimulator)
        {
            IsSimulator = isSimulator;
            if (!IsSimulator)
            {
                // Leaving simulation fetches the named device from the dictionary again, so the
                // stored _devicName must still be a valid entry.
                distaneMeasure = Singleton<DriverLibrary.DeviceManager>.Instance.DeviceDic[_devicName] as DistaneMeasureBase;
            }
            else
            {
                distaneMeasure = new DistaneMeasureBase();
            }
        }

        /// <summary>
        /// 获取是否已连接
        /// </summary>
        public override bool Connected
        {
            get
            {
                // Refreshes the cached _connected from the device on every read, so the value is
                // never older than this call.
                _connected = distaneMeasure.Connected;
                return _connected;
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public bool Initialize()
        {
            bool result = false;
            int setResult;

            setResult = distaneMeasure.Initial();
            // Blocks the calling thread for 100 ms between Initial and Open.
            System.Threading.Thread.Sleep(100);
            setResult += distaneMeasure.Open();
            // Success needs the summed return codes to be zero. For example, 0 + 0 gives true,
            // while 0 + 1 gives false.
            result = setResult == 0;

            _connected = distaneMeasure.Connected;
            return result;
        }

        /// <summary>
        /// 关闭
        /// </summary>
        public void Close()
        {
            if (distaneMeasure != null)
                distaneMeasure.Dispose();
        }

        /// <summary>
        /// 释放对象
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放对象
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // A second call finds disposed already set and does nothing.
            if (!disposed)
            {
                Close();

                disposed = true;
            }
        }

        /// <summary>
        /// 按类型获取距离测量器件
        /// </summary>
        /// <param name="distaneMeasureName">测量器件类型名称</param>
        /// <returns>距离测量器件</returns>
        public HXDistaneMeasure GetDistanceMeasureByType(string distaneMeasureName)
        {
            // Returns the first sub-device whose Name matches exactly, or null when none matches.
            HXDistaneMeasure result = distaneMeasure.DistaneMeasureCollect.ToList().Find(delegate (HXDistaneMeasure b) { return b.Name == distaneMeasureName; });
            
            return result;
        }
        /// <summary>
        /// 按类型获取距离
        /// </summary>
        /// <param name="distaneMeasureName">距离测量器件类型</param>
        /// <param name="value">距离脉冲数</param>
        /// <param name="samplingCount">采样次数，默认5次</param>
        /// <returns>真采样成功</returns>
        public bool GetDistance(string distaneMeasureName, out float value, int samplingCount = 5)
        {

            HXDistaneMeasure  tempDistaneMeasure = GetDistanceMeasureByType(distaneMeasureName);
            // A name that is not found passes null to the device. The value is whatever the device
            // writes, and the result is true only for a zero return code.
            return distaneMeasure.GetDistance(tempDistaneMeasure, out value, samplingCount) == 0;
        }
    }
}
