/*
 * Runs a background loop that keeps the tip controller connection open and refreshes every tip's
 * state, and reads one tip's position into its axis on demand. StartCheckTipStatus and
 * StopCheckTipStatus share checkTipStatusRunning and checkTipStatusThread. The loop reconnects
 * whenever the TCP client is down and polls states at most every 10 seconds.
 */
using DataRWDalDrive.Model;
using DriverLibrary;
using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Runtime.ConstrainedExecution;

namespace DriverManager.HXTip_CALLAVIO_SMTP2
{
    public partial class CALLAVIOTips : TipsBase
    {
        static CALLAVIOTips()
        {
            // BaseDirectory is joined by plain concatenation, so this relies on it ending with a
            // separator.
            tipFile = AppDomain.CurrentDomain.BaseDirectory + "TipConfig\\TipConfig.xml";
        }

        public int GetTipPosition(HXTip hXTip)
        {
            try
            {
                float position = 0f;
                string result = string.Empty;
                // Without a confirmed send result within the 3000 limit, no query is sent.
                if (!CheckSendResult(hXTip, 3000))
                {
                    return -1;
                }

                bool success = DecodeControlCmd(string.Format((string)BhGH3kO3B8MJsS1JOiC(9390), GetTipAddress(hXTip)), out result);
                if (!success)
                {
                    // The query is retried once before the method gives up.
                    success = DecodeControlCmd(string.Format((string)BhGH3kO3B8MJsS1JOiC(9390), GetTipAddress(hXTip)), out result);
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

                // The raw reading is divided by 1000, so "12500" gives 12.5.
                position = value / 1000f;
                TypeAxis(hXTip).CurPos = position;
                // The commanded position is only resynced on drift above 3. With a command of 10,
                // a reading of 12.5 keeps it, while 13.5 resets it to 13.5.
                if (Math.Abs(TypeAxis(hXTip).CommandPosition - position) > 3f)
                {
                    TypeAxis(hXTip).CommandPosition = position;
                }
                TypeAxis(hXTip).CurPosUpdatedTime = DateTime.Now;
                TypeAxis(hXTip).IsCurPosUpdated = true;
                return 0;
            }
            catch (Exception)
            {
                // Exceptions give the same -1 as a failed query.
                return -1;
            }
        }

        public void StartCheckTipStatus()
        {
            lock (checkTipStatusLock)
            {
                // The lock and flag together mean repeated calls start only one loop thread.
                if (!checkTipStatusRunning)
                {
                    checkTipStatusRunning = true;

                    checkTipStatusThread = new Thread(CheckTipStatusLoop);

                    checkTipStatusThread.IsBackground = true;

                    checkTipStatusThread.Start();
                }
            }
        }

        public void StopCheckTipStatus()
        {
            int count = 0;

            checkTipStatusRunning = false;

            if (checkTipStatusThread == null)
            {
                return;
            }

            // Each pass signals receiveEvent and sleeps 10 ms. After more than 10 passes, about
            // 110 ms, the thread is aborted.
            while (checkTipStatusThread.IsAlive)
            {
                receiveEvent.Set();

                Thread.Sleep(10);

                count = count + 1;
                if (count > 10)
                {
                    checkTipStatusThread.Abort();
                }
            }
        }

        private void CheckTipStatusLoop()
        {
            while (checkTipStatusRunning)
            {
                _connected = tcpClient != null && tcpClient.Connected;
                if (!_connected)
                {
                    // Open must come before Initial.
                    Open();
                    Initial();
                }

                // The first pass polls immediately, because the stopwatch is not yet running.
                if (!tipStateWatch.IsRunning
                    || tipStateWatch.Elapsed > TimeSpan.FromSeconds(10d))
                {
                    tipStateWatch.Restart();

                    // When abortEvent is set, this round's poll is skipped, but the stopwatch has
                    // already restarted.
                    if (!abortEvent.WaitOne(1))
                    {
                        foreach (var item in TipsCollect)
                        {
                            GetTipState(item);
                        }
                    }
                }

                // The running flag is rechecked about once a second.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Callers cast the looked-up object, for example to a format string for index 9390.
        /// </summary>
        internal static object BhGH3kO3B8MJsS1JOiC(int b)
        {
            return beWcuif8CwO8SXnX8qM.qDFJfafRNZVqbPx63gX.IhVlJicxwu(b);
        }
    }
}
