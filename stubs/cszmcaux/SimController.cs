// Stand-in for a ZMotion motion controller reached over Ethernet, simulated in process (used by zmcaux).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;

namespace cszmcaux
{
    /// <summary>
    /// A simulated controller: axes, inputs, outputs, user variables and bus SDO values.
    /// </summary>
    internal class SimController
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public readonly SimAxis[] Axes = new SimAxis[128];
        public readonly bool[] Inputs = new bool[4096];
        public readonly bool[] InvertIn = new bool[4096];
        public readonly bool[] Outputs = new bool[4096];
        public readonly IDictionary<string, float> UserVars = new ConcurrentDictionary<string, float>();
        public readonly Dictionary<string, int> Sdo = new Dictionary<string, int>();
        public int[] BaseAxes = new int[0];

        public SimController()
        {
            for (int i = 0; i < Axes.Length; i++)
                Axes[i] = new SimAxis();
        }

        /// <summary>Seconds since the first controller was made.</summary>
        public static double Now => clock.Elapsed.TotalSeconds;

        /// <summary>Brings every axis to the time now (triggers can start moves on others).</summary>
        public void Update()
        {
            double now = Now;
            foreach (SimAxis axis in Axes)
                axis.Update(now);
        }

        /// <summary>The input as the program sees it (after inversion).</summary>
        public bool In(int index)
        {
            return Inputs[index] ^ InvertIn[index];
        }

        /// <summary>Status bits of an axis: 6 homing, 9/10 soft limit, 22 alarm input.</summary>
        public int Status(int index)
        {
            SimAxis axis = Axes[index];
            axis.Update(Now);
            int status = 0;
            if (axis.IsHoming)
                status |= 1 << 6;
            if (axis.SoftLimitHitP && axis.Dpos >= axis.FsLimit)
                status |= 1 << 9;
            if (axis.SoftLimitHitN && axis.Dpos <= axis.RsLimit)
                status |= 1 << 10;
            if (axis.AlmIn >= 0 && In(axis.AlmIn))
                status |= 1 << 22;
            return status;
        }

        /// <summary>
        /// Linear move of several axes that end together, at the first axis' speed, from where the
        /// moves buffered before it end.
        /// </summary>
        public void MoveLinear(int[] axes, float[] values, bool relative)
        {
            double now = Now;
            float sum = 0;
            for (int i = 0; i < axes.Length; i++)
            {
                Axes[axes[i]].Update(now);
                float d = relative ? values[i] : values[i] - Axes[axes[i]].End;
                sum += d * d;
            }
            float length = (float)Math.Sqrt(sum);
            float speed = Axes[axes[0]].Speed;
            for (int i = 0; i < axes.Length; i++)
            {
                SimAxis axis = Axes[axes[i]];
                float d = Math.Abs(relative ? values[i] : values[i] - axis.End);
                float share = length > 0 ? speed * d / length : speed;
                axis.Add(new SimAxis.Segment { Value = values[i], Relative = relative, Speed = share, Time = speed > 0 ? length / speed : 0 }, now, now);
            }
        }
    }
}
