using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using DataRWDalDrive;
using DataRWDalDrive.Model;
using DriverLibrary;

namespace DriverManager.HXTip_Belbetor
{
    public partial class BelbetorTips : TipsBase
    {
        public override int HomeSeparationDistance()
        {
            HXAxis _xAxis = AxisCollect.First(axis => axis.Name == Nqf5fBu5sn());
            float _distance = laERPXalGsA0VqyDjB2(WAvFsb8vrMJ4QetN1G1(_xAxis));
            // The distance is sent in thousandths, truncated to an integer; 0.0125 becomes 12.
            bool isOk = dTdFVRtNbc(string.Format(JOPCEj5nZf(), (int)(_distance * 1000)));
            if (isOk)
            {
                qQTqlvauwhRmlIMn5a3(nvi5WY47XB(), 9f);
            }
            if (!isOk)
            {
                return -1;
            }
            return 0;
        }

        public override int MoveSeparationDistance(float distance, int speedRatio = 100)
        {
            if (distance <= fhD5ZjEFpJ && !oKx5olUA2y())
            {
                return -1;
            }
            HXAxis _xAxis = AxisCollect.First(axis => axis.Name == Ru05Icu7nl());
            // A speed ratio of 0 selects home direction at a fixed 30 percent.
            bool _HomeDirection = speedRatio == 0;
            if (_HomeDirection)
            {
                speedRatio = 30;
            }
            float _velocity = vCmFJv3ttC(_xAxis, speedRatio);
            // The distance is scaled by 1000 but not truncated, unlike the velocity.
            string _strCmd = string.Format(LR75NIu7nQ(), distance * 1000, (int)(_velocity * 1000));
            bool isOk = dTdFVRtNbc(_strCmd);
            if (isOk)
            {
                qQTqlvauwhRmlIMn5a3(nvi5WY47XB(), distance);
                return 0;
            }
            return -1;
        }


        public override int HomeAll()
        {
            string _strCmd = string.Format(EwYQkmu7aY(), MbG5GLVkvH, MbG5GLVkvH);
            bool isCompleted = dTdFVRtNbc(_strCmd);
            if (isCompleted)
            {
                // Recorded state is reset only after the home command succeeds, so a failed home
                // leaves positions and tips unchanged.
                AxisCollect.ToList().ForEach(axis => { axis.FinishedPosition = 0; });
                TipsCollect.ToList().ForEach(tip => { tip.Clear(); });
                qQTqlvauwhRmlIMn5a3(nvi5WY47XB(), 9f);
            }
            if (!isCompleted)
            {
                return -1;
            }
            return 0;
        }
        public void StartCheckTipStatus()
        {
            lock (LSA59EwVG7)
            {
                if (K7e500SrIS)
                {
                    return;
                }

                // The flag is set under the lock before the thread is created, so a second
                // concurrent call returns early instead of starting another loop.
                K7e500SrIS = true;
                Bla5cj1lAL = new Thread(CheckTipStatusLoop);
                eLek6IadaMvG1yoV5cV(Bla5cj1lAL, true);
                yBVVCRaVqJkevWSPcKJ(Bla5cj1lAL);
            }
        }

        public void StopCheckTipStatus()
        {
            int _cycleStopCount = 0;
            K7e500SrIS = false;
            if (Bla5cj1lAL == null)
            {
                return;
            }
            // The flag is cleared first so the loop exits at its next check; the join-style wait
            // below only covers a thread still inside its 500 ms sleep.
            while (jrmswTatO34jWdp65wR(Bla5cj1lAL))
            {
                LoTRFG88d4l28fuBRsM(SGZ5Ngl5ku);
                hJou8w8RNGDExJHAE3P(10);
                _cycleStopCount++;
                // After more than 10 waits of 10 ms each, the thread is forced to end, and this is
                // retried on each later pass while it stays alive.
                if (_cycleStopCount > 10)
                {
                    RHnSjNa2ICyVf3IDLs9(Bla5cj1lAL);
                }
            }
        }
        /// <summary>
        /// 循环检测滴头是否在位
        /// </summary>
        private void CheckTipStatusLoop()
        {
            int _zPosition = 0;

            while (K7e500SrIS)
            {
                _connected = w72582VB0h != null && oqiJVn8QERl20Fcb6vB(w72582VB0h);

                // During an emergency stop of type 1, reconnect and position checks are skipped.
                if (DeviceBase.IsEMGStop && DeviceBase.EMGStopType == 1)
                {
                    if (jQiUQya8xaPnbnaWJVZ(this))
                    {
                        s14mvH8lVL6uJAqInhI(this);
                    }
                }
                else
                {
                    if (!_connected)
                    {
                        Iqu85B8fWrQ1wbL4k2N(this);
                        hhj2BaaaWjJ4vIrFpCB(this);
                    }

                    // The position read runs at most once per 60 seconds: the timeout holds when
                    // the timer is not running or its elapsed time exceeds 60 s.
                    bool _isTimeout = !j4linoaRXKhUgZDXfCG(gp95RsE90v)
                        || pYYVZRaOQBgAkC90nXI(WvPpTv80i8OcAcZ6Egb(gp95RsE90v), nCocDs8PVKN3NBtqBBf(60d));
                    if (_isTimeout)
                    {
                        LvNguy8a69RaTxIBEEH(gp95RsE90v);
                        if (!lXqskq8OcpCdyv0y3bi(YNP54DLaZR, 1))
                        {
                            _zPosition = GetSDPosition();
                            // A zero result from GetSDPosition is treated as no reading, so the Z
                            // position is derived from the tips instead.
                            if (_zPosition == 0)
                            {
                                _zPosition = GetZPosition(TipsCollect.ToList());
                            }
                        }
                    }
                }

                hJou8w8RNGDExJHAE3P(500);
            }
        }
        static BelbetorTips()
        {
            tipFile = AppDomain.CurrentDomain.BaseDirectory + NULPVhu7n5();
        }
        private void ResetTip(HXTip tip)
        {
            qQTqlvauwhRmlIMn5a3(IqwFYM14R7(tip), 0f);
        }
    }
}
