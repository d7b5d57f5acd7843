/*
 * Tests the PWSPlugin2Net bridge by driving its native entry points from a TestHost that records
 * menus, invocations and synchronize keys. TestPlugin and TestInstance are the plugin that the
 * bridge loads when it is asked for "Tests". TestPlugin keeps the last instance it made and a
 * count of Destroy calls in static fields, so that state carries over between tests. Each test
 * first creates an instance through the host, then calls into the bridge and checks what reached
 * the host or the plugin.
 */
using System.Collections.Generic;
using PWSPlugin2Net;
using Xunit;

namespace Tests
{
    /// <summary>The plugin that the bridge loads from this assembly.</summary>
    public class TestPlugin : IPlugin
    {
        /// <summary>
        /// Set on each CreateNewInstance, so a test must read it right after its own NewInstance to
        /// get the instance the bridge just made.
        /// </summary>
        public static TestInstance Last;
        /// <summary>
        /// Never reset, so a test compares it with the value it read at its start.
        /// </summary>
        public static int Destroyed;

        public IPluginInstance CreateNewInstance()
        {
            return Last = new TestInstance();
        }

        public void Destroy()
        {
            Destroyed++;
        }
    }

    public class TestInstance : IPluginInstance
    {
        /// <summary>
        /// The leading newline separates this item from the setup menu name that Initialize puts in
        /// front of it; tests compare the whole joined string.
        /// </summary>
        public const string Item = "\nテスト項目";
        public PluginHost Host;
        public List<string> Calls = new List<string>();

        public void Initialize(PluginHost host)
        {
            Host = host;
            // The handler records the item string that the bridge passes in, so a test can see
            // which item ran.
            host.PluginMenu.Add(host.PluginMenu.GetSetupMenuName() + Item, Menu.Style.Default, 0, item => Calls.Add(item));
        }

        public void Destroy()
        {
            Calls.Add("destroyed");
        }
    }

    public unsafe class BridgeTests
    {
        [Fact]
        public void NewInstanceAddsItsMenuAndMenuProcRunsIt()
        {
            using (var host = new TestHost(1))
            {
                // NewInstance gives 1 when the plugin loads; a failed load gives 0.
                Assert.Equal(1, host.NewInstance("Tests"));
                Assert.Equal(new[] { TestHost.SetupMenuName + TestInstance.Item }, host.Menus);

                host.MenuProc(TestHost.SetupMenuName + TestInstance.Item);
                // No instance registered this item, so it runs nothing and Calls keeps its single
                // entry.
                host.MenuProc("unknown");
                Assert.Equal(new[] { TestHost.SetupMenuName + TestInstance.Item }, TestPlugin.Last.Calls);
            }
        }

        [Fact]
        public void InvokeReachesTheHostAndItsAnswerTheCallback()
        {
            using (var host = new TestHost(1))
            {
                host.NewInstance("Tests");
                var states = new List<Invoker.ExitState>();
                Invoker.Proc callback = (state, result) => states.Add(state);
                // The integer 2 reaches the host as the string "2".
                TestPlugin.Last.Host.CreateInvoker().Invoke(Invoker.Style.Invoke, "eV(SI)", "Fn", callback, new object[] { "a", 2 });

                var call = Assert.Single(host.Invocations);
                Assert.Equal((uint)Invoker.Style.Invoke, call.Style);
                Assert.Equal("eV(SI)", call.Type);
                Assert.Equal("Fn", call.Fname);
                Assert.Equal(new[] { "a", "2" }, call.Args);

                // Exit state 1 reaches the callback as Succeed; the second answer with the same
                // key adds no state.
                PluginEntryPoints.PWPInvokeProc(host.Instance, (exit_state_t)1, call.Style, null, null, null, call.Param);
                // The invoker is gone once it has answered: the same key reaches nothing.
                PluginEntryPoints.PWPInvokeProc(host.Instance, (exit_state_t)1, call.Style, null, null, null, call.Param);
                // Codes 2 and 3 map to Cancel and FatalError, while 7 is outside the enum and maps
                // to None.
                foreach (var code in new[] { 2, 3, 7 })
                {
                    var invoker = TestPlugin.Last.Host.CreateInvoker();
                    invoker.Invoke(Invoker.Style.Interrupt, "eV()", "Fn", callback, null);
                    PluginEntryPoints.PWPInvokeProc(host.Instance, (exit_state_t)code, 0, null, null, null, host.Invocations[host.Invocations.Count - 1].Param);
                }
                // Four states: one from the first answer and one for each code. The repeated
                // answer added nothing.
                Assert.Equal(new[] { Invoker.ExitState.Succeed, Invoker.ExitState.Cancel, Invoker.ExitState.FatalError, Invoker.ExitState.None }, states.ToArray());
                // Each invoker is freed by its answer before the next one is made, so all four
                // calls carry the same key.
                Assert.All(host.Invocations, c => Assert.Equal(call.Param, c.Param));
            }
        }

        [Fact]
        public void SynchronizeCallsBackOnceWithTheProcsValue()
        {
            using (var host = new TestHost(1))
            using (var other = new TestHost(2))
            {
                host.NewInstance("Tests");
                var runs = 0;
                // Queues a key with the host; the first run returns 1 + 41 = 42.
                TestPlugin.Last.Host.Synchronize(() => ++runs + 41);

                uint key;
                Assert.True(host.SynchronizeKeys.TryDequeue(out key));
                // A key answered through another instance gives -1 and does not run the function.
                Assert.Equal(-1, PluginEntryPoints.PWCSynchronizeProc(other.Instance, key));
                Assert.Equal(42, PluginEntryPoints.PWCSynchronizeProc(host.Instance, key));
                // A key can be used only once; the second call gives -1 and leaves runs at 1.
                Assert.Equal(-1, PluginEntryPoints.PWCSynchronizeProc(host.Instance, key));
                Assert.Equal(1, runs);
            }
        }

        [Fact]
        public void NewInstanceFailsWhenThePluginCannotBeLoaded()
        {
            using (var host = new TestHost(1))
            {
                Assert.Equal(0, host.NewInstance("NoSuchPlugin"));
                // A failed load leaves no PluginHost registered for the instance.
                Assert.False(PluginInterface.PluginHostExists(host.Instance));
            }
        }

        [Fact]
        public void DestroyingTheLastInstanceDestroysThePlugin()
        {
            var destroyed = TestPlugin.Destroyed;
            using (var first = new TestHost(1))
            {
                first.NewInstance("Tests");
                var firstInstance = TestPlugin.Last;
                using (var second = new TestHost(2))
                {
                    second.NewInstance("Tests");
                }
                // Leaving the block disposes the second host, but the plugin must not be destroyed
                // while the first instance remains.
                Assert.Equal(destroyed, TestPlugin.Destroyed);
                // Destroying the last instance calls its Destroy, drops its host and destroys the
                // plugin exactly once.
                PluginEntryPoints.PWCDestroyInstance(first.Instance);
                Assert.Equal(new[] { "destroyed" }, firstInstance.Calls);
                Assert.False(PluginInterface.PluginHostExists(first.Instance));
                Assert.Equal(destroyed + 1, TestPlugin.Destroyed);
            }
        }
    }
}
