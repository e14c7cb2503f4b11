/*
 * Wraps the motion card's digital I/O, user variables and alarm resets for the axis component.
 * Most methods first call card.LoadDll(false) and return false if it fails. They then find signals
 * or axes by name in the card's collections and call DllHelper routines, treating an integer
 * result of 0 as success. Each output's value is cached on its HXDO object and only updated after
 * a successful write. SetUserVar, ResetEMGSignalAlarm and SetStatusLampConfig all write card user
 * variables through SetUserVarDefFormat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriverLibrary;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Drawing.Imaging;
using static DriverLibrary.DllHelper;
using System.Diagnostics.Eventing.Reader;

namespace DriverManager
{
    /// <summary>
    /// 轴模块
    /// </summary>
    public partial class AxesComp : ComponentBase, IDisposable
    {
        #region 运行控制
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetOperateDI(string signalStartName, string signalEndName)
        {
            if (!card.LoadDll(false))
            {
                return false;
            }
            // Signals are matched by exact DIName, and the first match wins if names repeat.
            var di1 = card.DIsCollect.FirstOrDefault(o => o.DIName == signalStartName);
            if (di1 == null)
            {
                return false;
            }

            var di2 = card.DIsCollect.FirstOrDefault(o => o.DIName == signalEndName);
            if (di2 == null)
            {
                return false;
            }

            // Only the start signal's card number is passed, so both signal numbers are read as
            // inputs on that card.
            int errorFlag = GetOperateInput(card, di1.CardNo, di1.DINo, di2.DINo);
            bool retFlag = (errorFlag == 0);
            return retFlag;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetOperateDI(string signalStartName, string signalEndName)
        {
            // The names are stored before the lookups, so they are kept even when a lookup fails
            // and false is returned.
            _operateSignalStartName = signalStartName;
            _operateSignalEndName = signalEndName;
            var di1 = card.DIsCollect.FirstOrDefault(o => o.DIName == signalStartName);
            if (di1 == null)
            {
                return false;
            }
            var di2 = card.DIsCollect.FirstOrDefault(o => o.DIName == signalEndName);
            if (di2 == null)
            {
                return false;
            }

            // Walks input numbers from start to end inclusive; for example, DINo 3 to 5 visits 3,
            // 4 and 5. If the start number is above the end, nothing is subscribed but true is
            // still returned.
            for (float diNo = di1.DINo; diNo <= di2.DINo; diNo++)
            {
                // Inputs are matched by number only, not by card, so the first DI with that number
                // in the collection is used.
                var di3 = card.DIsCollect.FirstOrDefault(o => o.DINo == diNo);
                if (di3 == null)
                {
                    continue;
                }
                if (SignalChanged != null)
                {
                    // Removing the handler before adding it means repeated calls leave each input
                    // with one subscription.
                    di3.SignalChanged -= SignalChanged;
                    di3.SignalChanged += SignalChanged;
                }
            }
            return true;
        }

        #endregion

        #region 报警
        /// <summary>
        /// 解除急停信号报警
        /// </summary>
        /// <returns>设置状态</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ResetEMGSignalAlarm()
        {
            // The alarm is cleared by writing 0 to the user variable _FillCheck on card 0. This
            // fails if the library can't load or the write fails.
            return SetUserVar("_FillCheck", 0, 0);
        }
        #endregion

        #region IO
        /// <summary>
        /// 设置输出
        /// </summary>
        /// <param name="signalStartName">信号名</param>
        /// <param name="value">输出值</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetDO(string signalStartName, bool value)
        {
            if (!card.LoadDll(false))
            {
                return false;
            }
            // Starting at -1 makes an unknown signal name return false.
            int errorFlag = -1;
            HXDO hxdo = GetDOByName(signalStartName);
            if (hxdo != null)
            {
                errorFlag = WriteDO(card, hxdo.CardNo, hxdo.DONo, value, hxdo.Reverse, hxdo.OutputMode);
                // The cache is updated only on a successful write, so a non-refreshing GetDO
                // reports the last value written successfully.
                if (errorFlag == 0)
                {
                    hxdo.DOValue = value;
                }
            }
            bool retFlag = (errorFlag == 0);
            return retFlag;
        }

        /// <summary>
        /// 读取输出
        /// </summary>
        /// <param name="signalStartName">信号名</param>
        /// <param name="value">输出值</param>
        /// <param name="isRefresh">是否从板卡刷新</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetDO(string signalStartName, out bool value, bool isRefresh = false)
        {
            value = false;
            if (!card.LoadDll(false))
            {
                return false;
            }
            int errorFlag = -1;
            HXDO hxdo = GetDOByName(signalStartName);
            if (hxdo != null)
            {
                // Without a refresh, the value is the cached one.
                errorFlag = isRefresh ? ReadDO(card, hxdo.CardNo, hxdo.DONo) : 0;
                // The value comes from the cached DOValue even when ReadDO returns an error, so a
                // false result can come with an old value.
                value = hxdo.DOValue;
            }
            bool retFlag = (errorFlag == 0);
            return retFlag;
        }

        /// <summary>
        /// 读取输入
        /// </summary>
        /// <param name="signalStartName">信号名</param>
        /// <param name="value">输入值</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetDI(string signalStartName, out bool value)
        {
            value = false;
            if (!card.LoadDll(false))
            {
                return false;
            }
            int errorFlag = -1;
            HXDI hxdi = GetDIByName(signalStartName);
            if (hxdi != null)
            {
                errorFlag = ReadDI(card, hxdi.CardNo, hxdi.DINo);
                // The value is taken from hxdi.DIValue after ReadDI, whatever ReadDI returned.
                value = hxdi.DIValue;
            }
            bool retFlag = (errorFlag == 0);
            return retFlag;
        }
        #endregion

        #region 其他
        /// <summary>
        /// 判断一个位置参数是否在轴的范围内
        /// </summary>
        /// <param name="axisName">轴名</param>
        /// <param name="pos">位置参数</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckPosIsInRange(string axisName, float pos)
        {
            // An unknown axis name returns false, the same result as an out-of-range position.
            // This method does not load the library.
            HXAxis axis = GetAxisByType(axisName);
            if (axis == null)
            {
                return false;
            }

            // Both limits are inclusive: with MinPos 0 and MaxPos 100, 100 is in range and 100.1
            // is not.
            bool retFlag = pos <= axis.MaxPos && pos >= axis.MinPos;
            return retFlag;
        }

        /// <summary>
        /// 设置变量
        /// </summary>
        /// <param name="varName"></param>
        /// <param name="value"></param>
        /// <param name="cardId"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetUserVar(string varName, float value, int cardId = 0)
        {
            // retFlag first means "loading failed" and only later means success.
            bool retFlag = (card.LoadDll(false) == false);
            if (retFlag)
            {
                return false;
            }
            int errorFlag = SetUserVarDefFormat(card, cardId, varName, value);
            retFlag = (errorFlag == 0);
            return retFlag;
        }

        /// <summary>
        /// 设置状态灯参数
        /// </summary>
        /// <returns>设置状态</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetStatusLampConfig(float twinkleTime = 5)
        {
            if (!card.LoadDll(false))
            {
                return false;
            }
            // Return codes from every write are added up, and the method succeeds only when the
            // total is 0.
            int errorFlag = 0;
            List<string> configNames = new List<string>() { "Alarm", "Warn", "Auto", "MInit" };
            HXDO ledDo = null;
            foreach (string configName in configNames)
            {
                // MInit looks for an output named "MInitLed", while the others use "<name>Lamp",
                // such as "AlarmLamp". The user variable named after the config is given that
                // output's number.
                if (configName == "MInit")
                {
                    ledDo = card.DOsCollect.FirstOrDefault(o => o.DOName == configName + "Led");
                }
                else
                {
                    ledDo = card.DOsCollect.FirstOrDefault(o => o.DOName == configName + "Lamp");
                }
                if (ledDo != null)
                {
                    errorFlag += SetUserVarDefFormat(card, ledDo.CardNo, configName, ledDo.DONo);
                }
            }
            // After the loop, ledDo holds the result of the last lookup (MInitLed), so this write
            // goes to that output's card, or to card 0 if it is missing.
            errorFlag += SetUserVarDefFormat(card, (ledDo == null) ? 0 : ledDo.CardNo, "_MInitLEDTwinkle", twinkleTime);
            // The Idle input is matched case-insensitively by upper-casing both sides.
            HXDI idleDi = card.DIsCollect.FirstOrDefault(o => o.DIName.ToUpper() == "Idle".ToUpper());
            if (idleDi != null)
            {
                errorFlag += SetUserVarDefFormat(card, idleDi.CardNo, "_IdleSignalNo", idleDi.DINo);
            }
            // The enable flag is written last, after the lamp numbers and timing have been set.
            errorFlag += SetUserVarDefFormat(card, (ledDo == null) ? 0 : ledDo.CardNo, "_LEDEnableStatus", 1);
            bool retFlag = (errorFlag == 0);
            return retFlag;
        }

        /// <summary>
        /// 解除轴报警
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ResetAxisAlarm()
        {
            if (!card.LoadDll(false))
            {
                return false;
            }
            int errorFlag = 0;
            foreach (var axis in card.AxisCollect)
            {
                // Only axes that CheckAxisAlarm reports as alarmed are touched. With no alarmed
                // axes the method returns true.
                if (CheckAxisAlarm(axis.AxisStatus))
                {
                    // Each alarmed axis goes through an error reset, then servo off, then servo
                    // on, with a 300 ms pause after each step. This blocks the caller for about
                    // 900 ms per axis.
                    errorFlag += ResetAxisError(card, axis);
                    Thread.Sleep(300);
                    errorFlag += SetServoOn(card, axis, false);
                    Thread.Sleep(300);
                    errorFlag += SetServoOn(card, axis, true);
                    Thread.Sleep(300);
                }
            }
            bool alarmFlag = (errorFlag == 0);
            return alarmFlag;
        }
        #endregion

    }
}
