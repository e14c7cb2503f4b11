/*
 * Wraps motion-card calls for axes chosen by name. Each setter returns false when the card is
 * disconnected; otherwise it looks up the axis, forwards the call to the card, and reports success
 * only when the card returns zero. The lookups search the card's axis, output and input
 * collections for the first exact name match. While _isMonitorRunning is set, a polling loop sends
 * a heartbeat user variable every three seconds, reads the operate inputs, refreshes each axis's
 * status, enable state and position, then copies the card's axis list and connection flag into
 * this component.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using DriverLibrary;
using System.Net.Sockets;
using DataRWDalDrive;
using System.Windows;
using log4net;
using Newtonsoft.Json;
using System.Collections;

namespace DriverManager
{
    public partial class AxesComp:ComponentBase, IDisposable
    {
        public bool SetMerge(IEnumerable<string> axiseNames, bool status)
        {
            if (!card.Connected) return false;

            // An unknown name gives a null axis, which is still passed to the card.
            var axs = axiseNames.Select(q => GetAxisByType(q));
            int iRet = 0;
            foreach (var a in axs)
            {
                iRet += card.SetMerge(a, status);
            }

            // Return codes are summed, so all axes returning 0 gives a total of 0 and true.
            return iRet == 0;
        }
        public bool SetMergeParam(string axisName, int cornerMode = 2, int lspeedRatio = 5, float decelAngle = 15, int stopAngle = 45, float fullSpRadius = 0.5f, float zsmooth = 0.5f)
        {
            int iRet = 0;
            if (card.Connected)
            {
                var a = GetAxisByType(axisName);
                
                iRet = card.SetMergeParam(a, cornerMode, lspeedRatio, decelAngle, stopAngle, fullSpRadius, zsmooth);
            }
            else
            {
                return false;
            }

            return iRet == 0;
        }
        public bool SetVelocity(string axisName, int speedRatio = 100)
        {
            int iRet = 0;
            if (card.Connected)
            {
               
                var a = GetAxisByType(axisName);
                iRet = card.SetVelocity(a, speedRatio);
            }
            else
            {
                return false;
            }

            return iRet == 0;
        }
        public bool SetVelocity(string axisName, float speed,float accel=0, float decel=0)
        {
            int iRet = 0;
            if (card.Connected)
            {
                var a = GetAxisByType(axisName);
                iRet = card.SetVelocity(a, speed, accel, decel);
            }
            else
            {
                return false;
            }

            return iRet == 0;
        }
        public HXAxis GetAxisByType(string axisName)
        {
          // Returns the first axis whose Name matches exactly, or null when none does.
          return  card.AxisCollect.ToList().Find(q => q.Name == axisName);
        }

        private HXDO GetDOByName(string name)
        {
            return card.DOsCollect.ToList().Find(q => q.Name == name);
            
        }
        private HXDI GetDIByName(string name)
        {
            return card.DIsCollect.ToList().Find(q => q.Name == name);

        }


        private void CheckAxisStatus()
        {
            int iRet = 0;
            Stopwatch heartbeatWatch = new Stopwatch();
            while (_isMonitorRunning)
            {
                // Fires on the first pass because the stopwatch has not started yet, then again
                // whenever more than 3000 ms have elapsed.
                if (card.HeartbeatEnable && (!heartbeatWatch.IsRunning || heartbeatWatch.ElapsedMilliseconds > 3000))
                {
                    SetUserVar("Heartbeat", 1f, 0);
                    heartbeatWatch.Restart();
                }

                GetOperateDI(_operateSignalStartName, _operateSignalEndName);

                foreach (var axis in Axes)
                {
                    iRet = card.GetAxisStatus(axis);
                    if (iRet != 0)
                    {
                        // Leaves only the axis loop, so the remaining axes are not refreshed this
                        // cycle, but polling continues.
                        break;
                    }

                    iRet = card.GetAxisEnabled(axis);
                    if (iRet != 0)
                    {
                        break;
                    }

                    iRet = card.GetPosition(axis);
                    if (iRet != 0)
                    {
                        break;
                    }
                }

                // Replaced after the loop finishes, so the next pass walks the card's current
                // collection.
                Axes = card.AxisCollect;
                _connected = card.Connected;
                // A 100 ms pause between polls, so a stop request takes effect at the next check
                // of _isMonitorRunning.
                Thread.Sleep(100);
            }
        }
    }
}
