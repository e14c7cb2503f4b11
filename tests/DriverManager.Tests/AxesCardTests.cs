using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using cszmcaux;
using DriverManager.DriverLibrary;
using Xunit;
using HXAxis = global::DriverLibrary.HXAxis;

namespace DriverManager.Tests
{
    /// <summary>
    /// What the tests that drive a motion card's axes share: the card's AxesComp, a bounded wait,
    /// where an axis stands, the path of a running job and the emergency input's stop.
    /// </summary>
    public abstract class AxesCardTests
    {
        protected readonly AxesComp axes;

        protected AxesCardTests(string component)
        {
            axes = (AxesComp)ComponentsManager.Instance.ComponentDic[component];
        }

        /// <summary>Whether condition holds within ms milliseconds (3 s unless given).</summary>
        protected static bool WaitFor(Func<bool> condition, int ms = 3000) => Poll.Until(condition, ms);

        /// <summary>
        /// The EMERGENCY input (number input of the card at cardIp): on, it stops the jobs; off, it
        /// clears the stop and resets the alarm variable.
        /// </summary>
        protected void EmergencyInputStopsTheJobsUntilItIsOff(string cardIp, int input)
        {
            Assert.True(axes.SetUserVar("_FillCheck", 1));
            zmcaux.SetInputAt(cardIp, input, true);
            Assert.True(axes.GetOperateDI_EMGSignal());
            Assert.True(axes.IsEMGStop);
            Assert.False(axes.MoveAbsSingleSync("X", 5));
            zmcaux.SetInputAt(cardIp, input, false);
            Assert.False(axes.GetOperateDI_EMGSignal());
            Assert.False(axes.IsEMGStop);
            Assert.Equal(0f, zmcaux.UserVarsAt(cardIp)["_FillCheck"]);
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
