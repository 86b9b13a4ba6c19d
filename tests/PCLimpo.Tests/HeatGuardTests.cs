/*
 * Checks HeatGuard against real child processes from TestProcesses: Hold drops an app's processes
 * to Idle priority, ReleaseAll restores the priority from before the first hold, names in
 * NeverHold are left alone, and temperature updates don't end a hold early. HeatGuard keeps static
 * state, so each test that holds releases it again, through ReleaseAll or in a finally block.
 */
using System.Diagnostics;
using System.Linq;
using PCLimpo.Core;
using Xunit;

namespace PCLimpo.Tests
{
    // One class, so these tests never run at the same time: HeatGuard's state is shared.
    public class HeatGuardTests
    {
        /// <summary>
        /// Refresh drops the Process object's cached information before PriorityClass is read, so
        /// the value reflects what Hold set.
        /// </summary>
        static ProcessPriorityClass Priority(Process p) { p.Refresh(); return p.PriorityClass; }

        /// <summary>
        /// Puts every test child's id into one HotApp named teste with a Cpu of 50, the input Hold
        /// takes.
        /// </summary>
        static HeatGuard.HotApp App(TestProcesses children) =>
            new HeatGuard.HotApp { Name = "teste", Pids = children.All.Select(p => p.Id).ToArray(), Cpu = 50 };

        [Fact]
        public void Hold_idles_the_app_and_ReleaseAll_gives_back_the_first_priority()
        {
            using (var children = new TestProcesses(1))
            {
                var p = children.All[0];
                Assert.True(HeatGuard.Hold(App(children)));
                Assert.Equal(ProcessPriorityClass.Idle, Priority(p));
                Assert.True(HeatGuard.IsHolding);
                Assert.Equal("teste", HeatGuard.HeldNames);

                // A second hold must not record Idle as the priority to give back.
                Assert.True(HeatGuard.Hold(App(children)));
                HeatGuard.ReleaseAll();

                // Normal, the priority from before the first Hold, comes back, so the second Hold
                // did not overwrite it with Idle.
                Assert.Equal(ProcessPriorityClass.Normal, Priority(p));
                Assert.False(HeatGuard.IsHolding);
            }
        }

        [Fact]
        public void Hold_never_touches_a_NeverHold_name()
        {
            using (var children = new TestProcesses(1))
            {
                var name = children.All[0].ProcessName;
                HeatGuard.NeverHold.Add(name);
                try
                {
                    // Hold returns false for a name in NeverHold and leaves the priority as it
                    // was.
                    Assert.False(HeatGuard.Hold(App(children)));
                    Assert.Equal(ProcessPriorityClass.Normal, Priority(children.All[0]));
                    Assert.False(HeatGuard.IsHolding);
                }
                finally { HeatGuard.NeverHold.Remove(name); }
            }
        }

        [Fact]
        public void Updates_keep_the_hold_until_the_PC_has_been_cool_for_ReleaseDuration()
        {
            using (var children = new TestProcesses(1))
            {
                try
                {
                    Assert.True(HeatGuard.Hold(App(children)));
                    HeatGuard.TemperatureUpdated(95);
                    Assert.True(HeatGuard.IsHolding);
                    // Neither a cool reading of 50 nor a null reading with a second argument of 5
                    // ends the hold, since the PC has not yet been cool for ReleaseDuration.
                    HeatGuard.TemperatureUpdated(50);
                    HeatGuard.TemperatureUpdated(null, 5);
                    Assert.True(HeatGuard.IsHolding);
                    Assert.Equal(ProcessPriorityClass.Idle, Priority(children.All[0]));
                }
                finally { HeatGuard.ReleaseAll(); }
            }
        }
    }
}
