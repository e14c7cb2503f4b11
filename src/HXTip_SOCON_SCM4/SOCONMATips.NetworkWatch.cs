/*
 * The class keeps a device connection alive on a polling loop and adds thin wrappers that either
 * add tips to a collection or run position queries on a tip. Each pass of the loop does one of two
 * things. Under an emergency stop of type 1 it closes the connection. Otherwise it reopens and
 * reinitializes the connection when disconnected, and at most about every ten seconds it probes
 * reachability, clearing _connected on failure. The static constructor sets the config file path
 * once.
 */
using DataRWDalDrive;
using DataRWDalDrive.Model;
using DriverLibrary;
using SOCON.API;
using DriverManager.VelroTec;
using System;
using System.Threading;

namespace DriverManager.HXTip_SOCON_SCM4
{
    public partial class SOCONMATips : TipsBase
    {
        /// <summary>
        /// 持续检测网络状态
        /// </summary>
        private void CheckingNetWorkState()
        {
            // Runs until the flag isCheckRunning goes false; each pass sleeps one second, so state
            // changes are seen within about a second.
            while (isCheckRunning)
            {
                try
                {
                    // While this stop is active the connection stays closed and no reconnect is
                    // tried.
                    if (DeviceBase.IsEMGStop && DeviceBase.EMGStopType == 1)
                    {
                        if (_connected)
                        {
                            Close();
                        }
                    }
                    else
                    {
                        if (!_connected)
                        {
                            // Close comes first so any leftover connection is released, then
                            // Initial runs against the newly opened one.
                            Close();
                            Open();
                            Initial();
                        }
                        // The probe runs on the first pass, while the timer is not yet running,
                        // and then once more than ten seconds have passed. With one-second sleeps
                        // that is roughly every eleventh pass.
                        if (!fH8o5BfABg.IsRunning || fH8o5BfABg.Elapsed > TimeSpan.FromSeconds(10))
                        {
                            fH8o5BfABg.Restart();
                            // The probe runs only when connected and conType is 1; a failed
                            // probe just clears _connected, leaving the reconnect to the next
                            // pass.
                            if (_connected && conType == 1)
                            {
                                int connectionState;
                                // Both the OS internet state and the status check against the
                                // GetIPAddress result must succeed; the state flags output is not
                                // used.
                                if (!(DriverManager.VelroTec.NativeMethods.InternetGetConnectedState(out connectionState, 0) && DriverManager.VelroTec.NativeMethods.CheckNetStatus(GetIPAddress())))
                                {
                                    _connected = false;
                                }
                            }
                        }
                    }
                    // An exception before this line skips the sleep, so the next pass starts at
                    // once.
                    Thread.Sleep(1000);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        static SOCONMATips()
        {
            // The path is built by concatenation on the application base directory.
            tipFile = AppDomain.CurrentDomain.BaseDirectory + "\\Config\\SOCON.xml";
        }

        #region Method

        private void ApplyTip(HXTip b)
        {
            TipsCollect.Add(b);
        }

        private void GetTipPosition(HXTip b)
        {
            GetPosition(b);
        }

        private void GetAspiratePosition(HXTip b)
        {
            GetPosition(b);
        }

        private void GetPositionWithZ(HXTip b)
        {
            GetPosition(b);
            GetZPosition(b);
        }

        /// <summary>
        /// Runs all three position queries on the same tip in sequence.
        /// </summary>
        private void GetAllPositions(HXTip b)
        {
            GetPosition(b);
            GetYPosition(b);
            GetZPosition(b);
        }

        private void GetTipYPosition(HXTip b)
        {
            GetYPosition(b);
        }

        private void GetTipZPosition(HXTip b)
        {
            GetZPosition(b);
        }

        /// <summary>
        /// Wash and channel positions use only the Y query, the same as GetTipYPosition.
        /// </summary>
        private void GetWashPosition(HXTip b)
        {
            GetYPosition(b);
        }

        private void GetChannelPosition(HXTip b)
        {
            GetYPosition(b);
        }

        /// <summary>
        /// This and GetNewTipPosition do the same thing: the Y query, then the Z query.
        /// </summary>
        private void GetPickTipPosition(HXTip b)
        {
            GetYPosition(b);
            GetZPosition(b);
        }

        private void GetNewTipPosition(HXTip b)
        {
            GetYPosition(b);
            GetZPosition(b);
        }

        #endregion
    }
}
