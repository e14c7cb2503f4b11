/*
 * Connects to, resets and disconnects SOCON tip devices. Open uses a serial link when comPort is 0
 * and a network link otherwise. It confirms the link by reading a version string from the first
 * tip, then reads back every tip's position. Initial and both Home overloads need the _connected
 * flag that Open sets; they reset each enabled tip, zero its theoretical volume position and
 * gather the text the device returns, where any non-empty text makes the result -1. Close clears
 * the link and _connected, and Dispose runs Close only once.
 */
using DriverLibrary;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace DriverManager
{
    namespace HXTip_SOCON_ST1000
    {
        public partial class SOCONTips : TipsBase
        {
            public override int Initial()
            {

                // Without a successful Open no device command is sent, and -1 is returned.
                if (_connected == false)
                {
                    return -1;
                }

                UpdateStatus(true);
                UpdateAlarmStatus(false);

                string msg = string.Empty;
                StringBuilder sb = new StringBuilder();

                using (IEnumerator<HXTip> enumerator = TipsCollect.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        HXTip hXTip = enumerator.Current;
                        if (!hXTip.Enable)
                            continue;

                        // If soconDevice is null, msg becomes null; null differs from "" but
                        // appending null to the builder adds nothing, so that tip counts as
                        // success.
                        msg = this.soconDevice?.SOPAReset(hXTip.TipId, 5000, 2000, 300000, 0, false, 10, 3, 0, 0);
                        CheckAlarm(hXTip);
                        if (msg != "")
                            sb.Append(msg);

                        // The theoretical position is zeroed after every reset attempt, whether or
                        // not the device returned error text.
                        hXTip.TipState.VolumePosTheoretical = 0;
                    }
                }

                UpdateStatus(false);
                // The log entry is written even when no tip reported text, in which case its
                // detail is empty.
                UserLogInfo(Language.GetString("tipRetryError"), sb.ToString());
                // 0 only when no enabled tip returned any text; a single message from one tip
                // makes the whole call -1.
                return String.IsNullOrEmpty(sb.ToString()) ? 0 : -1;
            }
            public override int Open()
            {
                // Calling Open again while connected does nothing and reports success.
                if (_connected)
                {
                    return 0;
                }
                int connectState = -1;

                if (comPort == 0)
                {
                    // COM must hold a port name and a baud rate separated by a comma. For example,
                    // "COM3,115200" gives com[0] "COM3", port 3 from Substring(3), and a baud rate
                    // of 115200.
                    string[] com = COM.Split(',');
                    if (!SerialPort.GetPortNames().Any(x => x == com[0]))
                    {
                        LogHelper.Error("Serial " + COM);
                        return -1;
                    }

                    int port = int.Parse(com[0].Substring(3));
                    comBaudRate = int.Parse(com[1]);
                    connectState = soconDevice.scapi_CommOpenCom(port, comBaudRate) ? 0 : -1;
                    if (connectState != 0)
                    {
                        return connectState;
                    }

                    // The SPI layer is set up with BaudRate, which is separate from the serial
                    // comBaudRate, and its return code becomes the connect result.
                    connectState = soconDevice.scapi_CommInitSPI(BaudRate);
                }
                else
                {
                    // The network link is only tried when both checks pass; otherwise connectState
                    // stays -1.
                    bool isInternetConnected = VelroTec.NativeMethods.InternetGetConnectedState(out var _, 0) && VelroTec.NativeMethods.CheckNetStatus(IP);

                    if (isInternetConnected)
                    {
                        // The device object is created here when it is null, which happens after a
                        // network Close, so a later Open rebuilds it with the connect type cast
                        // from comPort.
                        if (soconDevice == null)
                        {
                            soconDevice = new SOCON.API.SCDeviceMA();
                            soconDevice.SetConnectType((SOCON.API.Utility.e_ConnectType)comPort);
                        }

                        connectState = soconDevice.scapi_CommOpenNet(IP, Port) ? 0 : -1;
                    }
                }

                if (connectState == 0)
                {
                    // TipsCollect must hold at least one tip. An empty version string turns a 0
                    // into -1 and drops the link.
                    string version = soconDevice.SOPAGetVersion(TipsCollect[0].TipId);
                    connectState += version.Length > 0 ? 0 : -1;

                    if (version.Length > 0)
                    {
                        LogHelper.Info("Tip " + version + " IP: " + IP);

                        using (var enumerator = TipsCollect.GetEnumerator())
                        {
                            while (enumerator.MoveNext())
                            {
                                HXTip hXTip = enumerator.Current;
                                GetPosition(hXTip);
                            }
                        }
                    }
                    else
                    {
                        soconDevice.scapi_Disconnect();
                    }
                }

                // _connected is true only if both the link and the version read succeeded;
                // StartCheckAxisStatus runs in either case.
                _connected = connectState == 0;
                StartCheckAxisStatus();
                UpdateStatus(false);
                UpdateAlarmStatus(false);

                return connectState;
            }

            public override int Close()
            {
                UpdateStatus(false);
                UpdateAlarmStatus(false);

                // The serial path only closes the port and keeps the device object. The network
                // path saves parameters, ignoring any exception, then closes and releases the
                // object.
                if (comPort == 0)
                {
                    soconDevice?.scapi_CommCloseCom();
                }
                else if (soconDevice != null)
                {
                    try
                    {
                        soconDevice.CommSavePara();
                    }
                    catch (Exception)
                    { }
                    soconDevice.CommClose();
                    GC.SuppressFinalize(soconDevice);
                    soconDevice = null;
                }
                _connected = false;
                return 0;
            }


            public override void Dispose()
            {
                // The tip status check is stopped before the link is closed.
                StopCheckTipStatus();
                LogHelper.Info("Dispose " + (comPort == 0 ? "Serial" + COM : "Network" + IP));
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            protected override void Dispose(bool disposing)
            {
                // JToqyFjdKj is set after the first run, so later Dispose calls skip Close.
                if (!JToqyFjdKj)
                {
                    Close();
                    if (soconDevice != null)
                    {
                        soconDevice.scapi_CommClose();
                    }
                    JToqyFjdKj = true;
                }

            }
            public override int Home(HXTip hXTip)
            {
                if (_connected == false)
                {
                    return -1;
                }
                // A disabled tip is treated as already homed and returns 0.
                if (!hXTip.Enable)
                {
                    return 0;
                }
                string msg;

                msg = soconDevice?.SOPAReset(hXTip.TipId, 5000, 2000, 300000, 0, false, 10, 3, 0, 0);
                hXTip.TipState.VolumePosTheoretical = 0;
                // The position is read back right after the reset, so the stored state reflects
                // the device.
                GetPosition(hXTip);

                UserLogInfo(Language.IsCn ? "回零" : "Home", msg);
                return String.IsNullOrEmpty(msg) ? 0 : -1;
            }

            public override int Home(List<HXTip> hXTips)
            {
                if (_connected == false)
                {
                    return -1;
                }

                string msg = string.Empty;
                StringBuilder sb = new StringBuilder();
                HXTip hXTip;
                // In the first pass, a reset is issued to every enabled tip before any wait
                // happens.
                for (int key = 0; key < hXTips.Count; key++)
                {
                    hXTip = hXTips[key];
                    if (!hXTip.Enable)
                    {
                        continue;
                    }
                    msg = soconDevice?.SOPAReset(hXTip.TipId, 5000, 2000, 300000, 0, false, 10, 3, 0, 0);
                    hXTip.TipState.VolumePosTheoretical = 0;
                    if (msg != "")
                        sb.Append(msg);
                }
                // In the second pass, each enabled tip is waited on in list order, with a timeout
                // of 10000, and its position is read. Any text returned by a wait is added to the
                // result, so it can fail the call.
                for (int key = 0; key < hXTips.Count; key++)
                {
                    hXTip = hXTips[key];
                    if (!hXTip.Enable)
                    {
                        continue;
                    }

                    sb.Append(soconDevice?.WaitActionDone(hXTip.TipId, 10000));
                    GetPosition(hXTip);
                }

                UserLogInfo(Language.IsCn ? "回零" : "Home", sb.ToString());
                return String.IsNullOrEmpty(sb.ToString()) ? 0 : -1;
            }
        }
    }
}
