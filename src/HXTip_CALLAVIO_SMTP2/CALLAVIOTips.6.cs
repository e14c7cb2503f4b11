using DataRWDalDrive.BLL;
using DataRWDalDrive.Model;
using DriverLibrary;
using DriverManager.LDTransfer;
using Newtonsoft.Json.Linq;
using SOCON.Api.SocRd;
using SOCON.Api.SocWt;
using SOCON.Utility;
using System;
using System.Threading;
using SOCON;
using System.Runtime.ConstrainedExecution;

namespace DriverManager.HXTip_CALLAVIO_SMTP2
{
    public partial class CALLAVIOTips : TipsBase
    {
        static CALLAVIOTips()
        {
            tipFile = AppDomain.CurrentDomain.BaseDirectory + "TipConfig\\TipConfig.xml";
        }

        public int GetTipPosition(HXTip hXTip)
        {
            try
            {
                float position = 0f;
                string result = string.Empty;
                // A wait of 3000 is passed here; if it fails, no read is attempted and the tip is
                // not marked homed.
                if (!rB8MM5ucyP(hXTip, 3000))
                {
                    return -1;
                }

                // A failed read is retried once before the method gives up with -1.
                bool success = IKoMFr7WEf((string)KmNfwBPTAfSTetO5vR9(BhGH3kO3B8MJsS1JOiC(9390), U1ceY1PkrHO9XGYtlq5(hXTip)), out result);
                if (!success)
                {
                    success = IKoMFr7WEf((string)KmNfwBPTAfSTetO5vR9(BhGH3kO3B8MJsS1JOiC(9390), U1ceY1PkrHO9XGYtlq5(hXTip)), out result);
                }
                if (!success)
                {
                    return -1;
                }

                float value;
                if (!float.TryParse(result, out value))
                {
                    return -1;
                }

                // The device reports position scaled by 1000; a raw "12500" becomes 12.5 here.
                position = value / 1000f;
                p79qrOP2oSo2idc0XYM(fOAPsXPssDRppSYVNF6(hXTip), position);
                // The second stored value is only overwritten when it differs from the new reading
                // by more than 3 units, so small drift keeps the earlier value.
                if (u9wDZhPtEtpn31wUep2(tt5c6hPpDo7siHjby8t(fOAPsXPssDRppSYVNF6(hXTip)) - position) > 3f)
                {
                    WWDS7iPweJhsMX2icnP(fOAPsXPssDRppSYVNF6(hXTip), position);
                }
                YZEHcuPaUZPTHl4rJ49(fOAPsXPssDRppSYVNF6(hXTip), PgP1SwP8O9qPuyQIKlh());
                // The homed flag is set only after a successful read and parse; every failure path
                // returns -1 and leaves it unchanged.
                lIUKOMPRiCCdD9pm2hQ(fOAPsXPssDRppSYVNF6(hXTip), true);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public void StartCheckTipStatus()
        {
            // The check under the lock keeps concurrent calls from starting a second loop thread.
            lock (x7ZMTW0fQt)
            {
                if (!cVTML8xxoS)
                {
                    cVTML8xxoS = true;

                    GCmMKBO4w2 = new Thread(CheckTipStatusLoop);

                    GCmMKBO4w2.IsBackground = true;

                    GCmMKBO4w2.Start();
                }
            }
        }

        public void StopCheckTipStatus()
        {
            int count = 0;

            cVTML8xxoS = false;

            if (GCmMKBO4w2 == null)
            {
                return;
            }

            // Polls every 10 ms; after more than 10 tries the thread is forcibly ended, and the
            // loop keeps checking until it stops running.
            while (s4HV7RPqgXE9WbGQcAa(GCmMKBO4w2))
            {
                MEn4p905hv4MgVU2BEM(xwLMkbXxrD);

                Thread.Sleep(10);

                count = count + 1;
                if (count > 10)
                {
                    eusTaUPPAbN0K5ayXaf(GCmMKBO4w2);
                }
            }
        }

        private void CheckTipStatusLoop()
        {
            while (cVTML8xxoS)
            {
                _connected = fgHMt2PMZ3 != null && jYtTV20I2JyEx7deALu(fgHMt2PMZ3);
                if (!_connected)
                {
                    gN4xYYPNY2fhoTNCPxE(this);
                    pRXfO4P1DbUArIwBCFY(this);
                }

                // The tip refresh runs at most once per 10-second interval, although the loop
                // wakes every second.
                if (!XpTuhEPUESLTbl7epxh(RW6M9WmKlv)
                    || C3s5yoPym8XJAClTdYP(JixcCN0rw7JCpYl0bpS(RW6M9WmKlv), cFY2Wi0SypFbnkSEGAC(10d)))
                {
                    a3jAPH0C5D4Bn3ouqJL(RW6M9WmKlv);

                    if (!BmVANt0BtlDahE2V5OJ(L1mMhof6uS, 1))
                    {
                        foreach (var item in TipsCollect)
                        {
                            GetTipState(item);
                        }
                    }
                }

                Thread.Sleep(1000);
            }
        }

        internal static object BhGH3kO3B8MJsS1JOiC(int b)
        {
            return beWcuif8CwO8SXnX8qM.qDFJfafRNZVqbPx63gX.IhVlJicxwu(b);
        }
    }
}
