/*
 * Builds comma-separated command strings that read or set per-tip values on a device, then parses
 * the replies into floats and writes them into tip state or axis objects. Reads go through
 * SendStringAndGetString with a FUNC_G prefix, and writes go through SendStringAndGetResult with
 * FUNC_P. Helpers return 0 on success and -1 on failure, and list overloads return a sum or a
 * pass-through of those codes. Multi-tip reads use a compact range spec when IsContinuous accepts
 * the list; otherwise they send an explicit comma-joined id list and map the replies back to tips.
 * Both Z-position reads hold _zPositionLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DriverLibrary;
using DataRWDalDrive;


namespace DriverManager.HXTip_Belbetor {
    public partial class BelbetorTips : TipsBase
    {
        /// <summary>
        /// Clamps i to 0..100 before sending it as the set value, so 150 is sent as 100 and -5 as
        /// 0. Returns 0 if the send succeeds and -1 if it fails.
        /// </summary>
        int CheckLimits(HXTip Tip, int i)
        {
            int liq = 0;
            if (i < 0)
                i = 0;
            if (i > 100)
                i = 100;
            var ahq = GetTipId(Tip);

            liq = SendSetStr(ahq.ToString(), 8192, 54, i);

            return liq;
        }

        /// <summary>
        /// Each per-tip call returns 0 or -1, so the sum is minus the number of failed tips. An
        /// empty list gives 0.
        /// </summary>
        int CheckLimits(List<HXTip> Tip, int i)
        {
            int liq = 0;
            for (int k = 0; k < Tip.Count; k++)
            {
                liq += CheckLimits(Tip[k], i);
            }

            return liq;
        }

        int GetLiquidState(HXTip Tip, out float value)
        {
            int error;

            value = 0;
            var ahq = GetTipId(Tip);
            error = GetTipVolume(ahq.ToString(), 8192, 2, out value);
            return error;
        }

        int GetLiquidStates(List<HXTip> HXTips, out float[] value)
        {
            int error = 0;

            value = new float[HXTips.Count];

            int ntipno0, ntipno1;
            // When IsContinuous succeeds, its two numbers become "e3" if they are equal or "e3-6"
            // if they differ. The reply must then carry HXTips.Count records, which are taken in
            // list order.
            if (IsContinuous(HXTips, out ntipno0, out ntipno1))
            {
                if (ntipno0 == ntipno1)
                    error += GetMultTipsVolume(String.Format("e{0}", ntipno0), 8192, 2, HXTips.Count, out value);
                else
                    error += GetMultTipsVolume(String.Format("e{0}-{1}", ntipno0, ntipno1), 8192, 2, HXTips.Count, out value);
            }
            else
            {
                // Otherwise only enabled tips are queried, by id joined with commas: ids 2, 5 and
                // 7 give "2,5,7".
                List<int> lsAllInuseId = HXTips.FindAll(x => x.Enable == true).Select(x => GetTipId(x)).ToList();

                float[] value1 = new float[lsAllInuseId.Count];
                error = GetMultTipsVolume(String.Join(",", lsAllInuseId) ?? "", 8192, 2, lsAllInuseId.Count, out value1);

                // Reply slots follow the order of lsAllInuseId, so each enabled tip looks up its
                // id's index to find its value. Disabled tips get 0, and duplicate ids all read
                // the slot of their first occurrence.
                for (int i = 0; i < HXTips.Count; i++)
                {
                    if (HXTips[i].Enable)
                    {
                        int index = lsAllInuseId.FindIndex(item => item == GetTipId(HXTips[i]));
                        value[i] = value1[index];
                    }
                    else
                    {
                        value[i] = 0;
                    }
                }
            }

            return error;
        }

        #region base
        /// <summary>
        /// Reports success with a zero value without sending any command.
        /// </summary>
        public override int GetLiquidPos(HXTip hXTip, out float value)
        {
            value = 0;
            return 0;
        }

        public override int GetLiquidPos(List<HXTip> hXTips, out float[] value)
        {
            // A null list yields an empty array instead of throwing.
            value = hXTips != null ? new float[hXTips.Count] : new float[0];
            return 0;
        }

        /// <summary>
        /// Both overloads report success with zeros; the array version sizes its result to
        /// Cam.Length.
        /// </summary>
        int GetMonitorCamTipState(int M, int Cam, out float value)
        {
            value = 0;
            return 0;
        }
        int GetMonitorCamTipState(int M, int[] Cam, out float[] value)
        {
            value = new float[Cam.Length];
            return 0;
        }
        #endregion

        #region Socon
        private const string FUNC_G = "FUNC_G", FUNC_P = "FUNC_P";

        private int GetTipId(HXTip tip) => tip.TipId;

        /// <summary>
        /// Sends "FUNC_G,D,CP,SN" and expects exactly two comma fields in reply, using the second
        /// as the value, so "x,12.5" gives 12.5. A failed send or any other field count returns -1.
        /// An unparsable second field leaves P1 at 0 but still returns 0.
        /// </summary>
        private int GetTipVolume(String D, int CP, int SN, out float P1)
        {
            string Rdata;

            bool sus = SendStringAndGetString(FUNC_G + "," + D + "," + CP.ToString() + "," + SN, out Rdata);

            P1 = 0;

            if (!sus)
                return -1;

            string[] Data = Rdata.Split(',');

            if (Data.Length == 2)
                float.TryParse(Data[1], out P1);
            else
                return -1;

            return 0;
        }

        /// <summary>
        /// Joins the CP values with semicolons after D; SN is not part of the request. The reply
        /// must have one leading field plus one field per CP entry, parsed in order. P1 is
        /// allocated with CP.Length slots on every path, including failures.
        /// </summary>
        int GetMultTipsVolumes(string D, int[] CP, int[] SN, out float[] P1)
        {
            string Rdata;

            bool sus = SendStringAndGetString(FUNC_G + "," + D + "," + String.Join(";", CP), out Rdata);



            if (!sus)
            {
                P1 = new float[CP.Length];
                return -1;
            }

            string[] Data = Rdata.Split(',');

            if (Data.Length == CP.Length + 1)
            {
                P1 = new float[CP.Length];
                for (int i = 0; i < P1.Length; i++)
                {
                    float.TryParse(Data[i + 1], out P1[i]);
                }

            }
            else
            {
                P1 = new float[CP.Length];
                return -1;
            }

            return 0;
        }


        /// <summary>
        /// Sends the same request as GetTipVolume but expects n records separated by '|', each
        /// shaped like a single reply, so "a,1|b,2" with n=2 gives [1,2]. A different record count
        /// returns -1 with all zeros. A record that lacks two fields leaves its slot at 0 without
        /// failing the call.
        /// </summary>
        private int GetMultTipsVolume(string D, int CP, int SN, int n, out float[] P1)
        {
            string Rdata;

            bool sus = SendStringAndGetString(FUNC_G + "," + D + "," + CP.ToString() + "," + SN, out Rdata);

            P1 = new float[n];

            if (!sus)
            {
                return -1;
            }
            string[] strData1 = Rdata.Split('|');

            if (strData1.Length != n)
                return -1;

            for (int i = 0; i < n; i++)
            {
                string[] Data = strData1[i].Split(',');
                if (Data.Length == 2)
                    float.TryParse(Data[1], out P1[i]);
            }
            return 0;
        }

        /// <summary>
        /// Appends the value as a fifth field and maps the boolean send result to 0 or -1.
        /// </summary>
        private int SendSetStr(string D, int CP, int SN, float n)
        {
            return SendStringAndGetResult(FUNC_P + "," + D + "," + CP.ToString() + "," + SN + "," + n) ? 0 : -1;
        }

        private int SendSetFloats(string D, int CP, int SN, int n, float[] P1)
        {
            return -1;
        }
        #endregion Socon

        #region Method
        /// <summary>
        /// Both Stop overloads hand off to StopMoveZ and return its result unchanged.
        /// </summary>
        public override int Stop(HXTip hXTip)
        {
            int iResult = StopMoveZ(hXTip);
            return iResult;
        }
        public override int Stop(List<HXTip> hXTips)
        {
            int iResult = StopMoveZ(hXTips);
            return iResult;
        }

        /// <summary>
        /// GetLiquidPos in this class returns 0 without querying, so this records a VolumePos of 0,
        /// stamps the time and sets PositionRefreshed. The return code of GetLiquidPos is ignored,
        /// and any exception becomes -1.
        /// </summary>
        public int GetTipPosition(HXTip hXTip)
        {
            try
            {
                float volume_pos = 0f;

                GetLiquidPos(hXTip, out volume_pos);

                hXTip.TipState.VolumePos = volume_pos;
                hXTip.TipState.RefreshTime = DateTime.Now;
                hXTip.TipState.PositionRefreshed = true;

                return 0;
            }
            catch (Exception exp)
            {
                return -1;
            }
        }

        /// <summary>
        /// GetLiquidPos replaces the preallocated array. Each tip takes the value at its own index,
        /// and the error code is passed through.
        /// </summary>
        public int GetTipPosition(List<HXTip> hXTips)
        {
            try
            {
                float[] value = new float[hXTips.Count];
                int error = GetLiquidPos(hXTips, out value);

                for (int i = 0; i < hXTips.Count; i++)
                {
                    hXTips[i].TipState.VolumePos = value[i];
                    hXTips[i].TipState.RefreshTime = DateTime.Now;
                    hXTips[i].TipState.PositionRefreshed = true;
                }

                return error;
            }
            catch (Exception exp)
            {
                return -1;
            }
        }

        public int GetZPosition(HXTip hXTip)
        {
            // Both overloads share this lock, so single and batch Z reads never overlap.
            lock (_zPositionLock)
            {
                int iResult = 0;
                try
                {
                    float value = 0;

                    // A disabled tip is skipped and returns 0, leaving its axis unchanged.
                    if (hXTip.Enable)
                    {
                        // Addresses the tip as its id plus 40 with SN 101. The reply is divided by
                        // 1000 before it becomes CurPos, so 25000 becomes 25.
                        iResult = GetTipVolume((GetTipId(hXTip) + 40).ToString(), 8192, 101, out value);

                        if (iResult == 0)
                        {
                            var tipAxis = GetAxis(hXTip);
                            tipAxis.CurPos = value / 1000;
                            tipAxis.CurPosUpdatedTime = DateTime.Now;
                            tipAxis.IsCurPosUpdated = true;
                        }
                    }
                }
                catch (Exception exp)
                {
                    iResult = -1;
                }
                return iResult;
            }
        }

        public int GetZPosition(List<HXTip> hXTips)
        {
            lock (_zPositionLock)
            {
                try
                {
                    int error = 0;
                    float[] value = new float[hXTips.Count];
                    List<int> lsAllInuseId;
                    int ntipno0, ntipno1;
                    // In the contiguous case the "l" range spec is used, and values are assigned
                    // by list index to every tip in hXTips, disabled ones included.
                    if (IsContinuous(hXTips, out ntipno0, out ntipno1))
                    {
                        if (ntipno0 == ntipno1)
                            error += GetMultTipsVolume(String.Format("l{0}", ntipno0), 8192, 101, hXTips.Count, out value);
                        else
                            error += GetMultTipsVolume(String.Format("l{0}-{1}", ntipno0, ntipno1), 8192, 101, hXTips.Count, out value);

                        // Axes are updated only when the whole batch read succeeded, so a failed
                        // read leaves every CurPos untouched.
                        if (error == 0)
                        {
                            for (int i = 0; i < hXTips.Count; i++)
                            {
                                HXTip t = hXTips[i];
                                var tipAxis = GetAxis(t);
                                tipAxis.CurPos = value[i] / 1000.0f;
                                tipAxis.CurPosUpdatedTime = DateTime.Now;
                                tipAxis.IsCurPosUpdated = true;
                            }
                        }
                    }
                    else
                    {
                        // Otherwise only enabled tips are queried, each addressed as its id plus
                        // 40.
                        lsAllInuseId = hXTips.FindAll(x => x.Enable == true).Select(x => GetTipId(x) + 40).ToList<int>();
                        var arrInUse = lsAllInuseId.ToArray<int>();

                        error = GetMultTipsVolume(string.Join(",", lsAllInuseId) ?? "", 8192, 101, arrInUse.Length, out value);

                        if (error == 0)
                        {
                            for (int i = 0; i < arrInUse.Length; i++)
                            {
                                // Reply slot i goes back to the tip whose id plus 40 equals
                                // arrInUse[i]. With duplicate ids, Find returns the first match,
                                // so only that tip's axis is written.
                                var Tip = hXTips.Find(x => GetTipId(x) + 40 == arrInUse[i]);
                                var tipAxis = GetAxis(Tip);
                                tipAxis.CurPos = value[i] / 1000.0f;
                                tipAxis.CurPosUpdatedTime = DateTime.Now;
                                tipAxis.IsCurPosUpdated = true;
                            }
                        }
                    }

                    return error;
                }
                catch (Exception exp)
                {
                    // Any exception inside the batch read becomes -1, and the lock statement still
                    // releases _zPositionLock.
                    return -1;
                }
            }
        }

        #endregion
    }
}
