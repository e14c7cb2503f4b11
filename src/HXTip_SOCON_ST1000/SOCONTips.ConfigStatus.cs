using DriverLibrary;
using DriverManager.HXTip_SOCON_ST1000.Model;
using SOCON.API;
using SOCON.API.Utility;
using System.Xml;

namespace DriverManager.HXTip_SOCON_ST1000
{
    public partial class SOCONTips : TipsBase
    {
        /// <summary>Dispose has run.</summary>
        private bool JToqyFjdKj;

        /// <summary>AxisTips offset and AxisEStopTips check count of the configuration.</summary>
        private int Lmrqdh5sAS, kSfqI53lgr;

        /// <summary>Default aspirate empty/block/foam and dispense empty/block thresholds.</summary>
        private float mldq2e4kPA, XKlqQBUFi8, GpQqv4gTy1, tbwqqlyrpt, F2MqWOZR8d;

        /// <summary>Set while the device reports an alarm.</summary>
        public bool IsAlarm { get; private set; }

        internal static object KUYMIxTgqeMHd1wsM8D(int id)
        {
            return beWcuif8CwO8SXnX8qM.qDFJfafRNZVqbPx63gX.IhVlJicxwu(id);
        }

        /// <summary>
        /// Uses <paramref name="device"/> for the pipette head, reached the given way.
        /// </summary>
        private void SetIDevice(SCDevice device, e_ConnectType connectType)
        {
            soconDevice = device;
            soconDevice.SetConnectType(connectType);
        }

        /// <summary>
        /// Builds the tips and axes from the configuration, then each tip's channel id (its Id) and
        /// its tip-check and liquid-detection switches.
        /// </summary>
        private void ReadConfig(string path)
        {
            CreateTipsFromCfg(path);
            foreach (HXTip tip in TipsCollect)
            {
                XmlNode node = _config.SelectSingleNode("AxisTips/*[@Id='" + tip.Id + "']");
                tip.TipId = tip.Id;
                tip.IsDiti = GetAttributeValue(node, "IsDiti", "") == "true";
                tip.IsCheckTip = GetAttributeValue(node, "IsCheckTip", "") == "true";
                tip.LiqDetEnable = GetAttributeValue(node, "LiqDetEnable", "") == "true";
            }
        }

        private static string GetAttributeValue(XmlNode node, string name, string defaultValue)
        {
            XmlAttribute attribute = node?.Attributes?[name];
            return attribute == null ? defaultValue : attribute.Value;
        }

        private void UpdateStatus(bool isRunning)
        {
            IsRunning = isRunning;
        }

        private void UpdateAlarmStatus(bool isAlarm)
        {
            IsAlarm = isAlarm;
        }

        /// <summary>
        /// Raises the alarm status when the channel reports an error.
        /// </summary>
        private void CheckAlarm(HXTip hXTip)
        {
            if (GetState(hXTip).Code == StateEnum.Alarm)
                UpdateAlarmStatus(true);
        }

        /// <summary>
        /// The channel's state: any text from the device is an alarm.
        /// </summary>
        private TipRunState GetState(HXTip hXTip)
        {
            string msg = soconDevice?.WaitActionDone(hXTip.TipId, 0);
            return new TipRunState { Code = string.IsNullOrEmpty(msg) ? StateEnum.Idle : StateEnum.Alarm };
        }

        /// <summary>
        /// Logs a command's result text; an empty result is not logged.
        /// </summary>
        private void UserLogInfo(string title, string result)
        {
            if (!string.IsNullOrEmpty(result))
                LogHelper.Info(title + " " + result);
        }

        private void WriteLog(object title, string result)
        {
            UserLogInfo((string)title, result);
        }
    }
}
