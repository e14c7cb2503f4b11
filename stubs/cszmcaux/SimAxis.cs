// Stand-in for one axis of a ZMotion motion controller, simulated in process (used by SimController).
using System;
using System.Collections.Generic;

namespace cszmcaux
{
    /// <summary>
    /// A simulated axis: command (DPOS) and feedback (MPOS) position, speeds, a queue of buffered
    /// moves that take time at the commanded speed, homing, soft limits and enable.
    /// </summary>
    internal class SimAxis
    {
        /// <summary>One buffered move: an absolute or relative target, or a datum, or a trigger.</summary>
        internal class Segment
        {
            public float Value;
            public bool Relative;
            public bool Datum;
            public float Speed;
            /// <summary>Duration (s) of an interpolated move, shared by its axes; 0 = from the speed.</summary>
            public double Time;
            public Action<double> Trigger;
        }

        public int Atype, InvertStep, Enable, Merge, CornerMode, DatumIn = -1, FwdIn = -1, RevIn = -1, AlmIn = -1;
        public float Units = 1, Speed = 100, Accel = 1000, Decel = 1000, FastDec, Creep = 10, Lspeed, Sramp;
        public float RsLimit = -2e8f, FsLimit = 2e8f, ForceSpeed, StartMoveSpeed, EndMoveSpeed;
        public float DecelAngle, StopAngle, FullSpRadius, Zsmooth, DatumOffpos;
        public uint HomeStatus;
        public bool Paused, SoftLimitHitP, SoftLimitHitN;

        private readonly Queue<Segment> queue = new Queue<Segment>();
        private Segment current;
        private float from, to, mposOffset;
        private double start, duration, pausedAt;
        private int jogDir;

        /// <summary>Command position at the last Update.</summary>
        public float Dpos { get; private set; }

        /// <summary>Feedback position: follows the command position.</summary>
        public float Mpos => Dpos + mposOffset;

        /// <summary>Command position once the buffered moves have ended.</summary>
        public float End
        {
            get
            {
                float end = current != null ? to : Dpos;
                foreach (Segment s in queue)
                    end = s.Datum ? 0 : s.Relative ? end + s.Value : s.Value;
                return end;
            }
        }

        public bool IsIdle => current == null && queue.Count == 0 && jogDir == 0;

        public bool IsHoming => current != null && current.Datum;

        /// <summary>Queues a move given at time at; it starts when the moves before it end.</summary>
        public void Add(Segment segment, double at, double now)
        {
            Update(at);
            if (IsIdle)
                start = at;
            queue.Enqueue(segment);
            Update(now);
        }

        /// <summary>Starts a constant-speed move in the given direction (1 or -1).</summary>
        public void Jog(int dir, double now)
        {
            Stop(now);
            jogDir = dir > 0 ? 1 : -1;
            from = Dpos;
            start = now;
        }

        /// <summary>Stops where the axis is and drops the buffered moves.</summary>
        public void Stop(double now)
        {
            Update(now);
            queue.Clear();
            current = null;
            jogDir = 0;
            Paused = false;
        }

        public void Pause(double now)
        {
            Update(now);
            if (!IsIdle && !Paused)
            {
                Paused = true;
                pausedAt = now;
            }
        }

        public void Resume(double now)
        {
            if (!Paused)
                return;
            Paused = false;
            start += now - pausedAt;
        }

        public void SetDpos(float value, double now)
        {
            Stop(now);
            float mpos = Mpos;
            Dpos = value;
            mposOffset = mpos - value;
        }

        public void SetMpos(float value, double now)
        {
            Update(now);
            mposOffset = value - Dpos;
        }

        /// <summary>Brings the position to the time now, starting queued moves and firing triggers.</summary>
        public void Update(double now)
        {
            if (Paused)
                now = pausedAt;
            if (jogDir != 0)
            {
                float pos = from + jogDir * Speed * (float)(now - start);
                float limit = jogDir > 0 ? FsLimit : RsLimit;
                if (jogDir > 0 ? pos >= limit : pos <= limit)
                {
                    pos = limit;
                    jogDir = 0;
                    SoftLimitHitP = limit == FsLimit;
                    SoftLimitHitN = limit == RsLimit;
                }
                Dpos = pos;
                return;
            }
            while (true)
            {
                if (current == null)
                {
                    if (queue.Count == 0)
                        return;
                    Begin(queue.Dequeue());
                }
                if (now < start + duration)
                {
                    Dpos = from + (to - from) * (float)((now - start) / duration);
                    return;
                }
                Dpos = to;
                start += duration;
                if (current.Datum)
                {
                    Dpos = 0;
                    mposOffset = 0;
                    HomeStatus = 1;
                }
                current.Trigger?.Invoke(start);
                current = null;
                duration = 0;
            }
        }

        private void Begin(Segment segment)
        {
            current = segment;
            from = Dpos;
            to = segment.Datum ? 0 : segment.Relative ? Dpos + segment.Value : segment.Value;
            SoftLimitHitP = to > FsLimit;
            SoftLimitHitN = to < RsLimit;
            to = Math.Max(RsLimit, Math.Min(FsLimit, to));
            float speed = segment.Speed > 0 ? segment.Speed : 1;
            duration = segment.Trigger != null ? 0 : segment.Time > 0 ? segment.Time : Math.Abs(to - from) / speed;
            if (segment.Datum)
                HomeStatus = 0;
        }
    }
}
