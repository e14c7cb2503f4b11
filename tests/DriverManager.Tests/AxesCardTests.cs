using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DriverManager.DriverLibrary;
using Xunit;
using HXAxis = global::DriverLibrary.HXAxis;

namespace DriverManager.Tests
{
    /// <summary>
    /// What the tests that drive a motion card's axes share: the card's AxesComp, a bounded wait,
    /// where an axis stands and the path of a running job.
    /// </summary>
    public abstract class AxesCardTests
    {
        protected readonly AxesComp axes;

        protected AxesCardTests(string component)
        {
            axes = (AxesComp)ComponentsManager.Instance.ComponentDic[component];
        }

        protected static bool WaitFor(Func<bool> condition, int ms = 3000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < ms)
                Thread.Sleep(20);
            return condition();
        }

        /// <summary>Where the axis stands on the controller (its feedback position).</summary>
        protected float At(string name)
        {
            HXAxis axis = axes.GetAxisByType(name);
            Assert.Equal(0, axes.card.GetPosition(axis));
            return axis.Position;
        }

        /// <summary>Runs the job and samples where the axes stand until it ends; the job must succeed.</summary>
        protected List<float[]> Track(Func<bool> job, params string[] names)
        {
            Task<bool> run = Task.Run(job);
            var points = new List<float[]>();
            while (!run.Wait(10))
                points.Add(names.Select(At).ToArray());
            Assert.True(run.Result);
            return points;
        }
    }
}
