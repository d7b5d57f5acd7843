/*
 * Plays a native host for a plugin bridge in tests. It builds a TPWPInstance in unmanaged memory
 * whose callback slots point at managed delegates that record menus, Synchronize requests and
 * Invoke calls. NewInstance registers the plugin assembly and creates the bridge instance, and
 * MenuProc forwards menu clicks. Synchronize requests are only queued and run later, when the test
 * calls RunSynchronized or WaitForInvocation, so that work runs on the test thread. The assembly
 * attribute makes xUnit run tests one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Plays the native host for one plugin instance: a TPWPInstance in unmanaged memory whose
    /// calls record what the bridge asks for.
    /// </summary>
    public unsafe class TestHost : IDisposable
    {
        /// <summary>
        /// Handed to the plugin through GetSetupMenuName as a UTF-16 string in unmanaged memory.
        /// </summary>
        public const string SetupMenuName = "Settings";

        public readonly TPWPInstance* Instance;
        public readonly List<string> Menus = new List<string>();
        /// <summary>
        /// A concurrent queue, because Synchronize may be called from other threads while the test
        /// thread drains it.
        /// </summary>
        public readonly ConcurrentQueue<uint> SynchronizeKeys = new ConcurrentQueue<uint>();
        /// <summary>
        /// Written under a lock inside the invoke callback and read by WaitForInvocation.
        /// </summary>
        public readonly List<Invocation> Invocations = new List<Invocation>();

        public class Invocation
        {
            public uint Style;
            public string Type;
            public string Fname;
            public string[] Args;
            public uint Param;
        }

        // Kept alive as long as the host may call them.
        private readonly PWPAddMenu addMenu;
        private readonly PWPGetSetupMenuName getSetupMenuName;
        private readonly PWPSynchronize synchronize;
        private readonly PWPInvoke invoke;
        /// <summary>
        /// Allocated once and freed only in Dispose, so the pointer given to the plugin stays valid
        /// for this host's lifetime.
        /// </summary>
        private readonly IntPtr setupMenuName = Marshal.StringToHGlobalUni(SetupMenuName);

        public TestHost(uint id)
        {
            // Copies the native name into a managed string and always reports success by returning
            // 1.
            addMenu = (instance, name, style, position) => { Menus.Add(new string(name)); return 1; };
            getSetupMenuName = instance => (char*)setupMenuName;
            synchronize = (instance, param) => SynchronizeKeys.Enqueue(param);
            invoke = (instance, style, type, fname, args, count, param) =>
            {
                // Arguments are copied into managed strings during the call, so a recorded
                // Invocation keeps no native pointers.
                var copied = new string[count];
                for (int i = 0; i < count; i++)
                    copied[i] = new string(args[i]);
                lock (Invocations)
                    Invocations.Add(new Invocation { Style = style, Type = new string(type), Fname = new string(fname), Args = copied, Param = param });
                return 1;
            };
            // The struct sits in unmanaged memory, so its address stays fixed while the bridge
            // holds it.
            Instance = (TPWPInstance*)Marshal.AllocHGlobal(sizeof(TPWPInstance));
            Instance->Id = id;
            Instance->AddMenu = Marshal.GetFunctionPointerForDelegate(addMenu);
            Instance->GetSetupMenuName = Marshal.GetFunctionPointerForDelegate(getSetupMenuName);
            Instance->Synchronize = Marshal.GetFunctionPointerForDelegate(synchronize);
            Instance->Invoke = Marshal.GetFunctionPointerForDelegate(invoke);
        }

        /// <summary>Loads the named plugin assembly and creates this instance, as the host does.</summary>
        public int NewInstance(string assembly)
        {
            // These ANSI strings are freed when the block ends, so they are valid only during the
            // two calls inside it.
            using (var name = new Ansi(assembly))
            using (var vendor = new Ansi("vendor"))
            using (var type = new Ansi("type"))
            {
                // Sets which assembly is loaded; this must come before PWCNewInstance.
                PWSPlugin2Net.PluginInterface.SetPluginAssembly(name.Pointer);
                return PluginEntryPoints.PWCNewInstance(Instance, vendor.Pointer, type.Pointer);
            }
        }

        public void MenuProc(string item)
        {
            using (var name = new Ansi(item))
                PluginEntryPoints.PWCMenuProc(Instance, name.Pointer);
        }

        /// <summary>Runs the Synchronize callbacks asked for so far, on this thread.</summary>
        public void RunSynchronized()
        {
            uint key;
            // Drains keys in queue order. A key queued by a callback during the loop also runs in
            // this call.
            while (SynchronizeKeys.TryDequeue(out key))
                PluginEntryPoints.PWCSynchronizeProc(Instance, key);
        }

        /// <summary>Runs the Synchronize callbacks until the plugin has asked for one more Invoke.</summary>
        public Invocation WaitForInvocation()
        {
            var count = Invocations.Count;
            // Polls up to 100 times at 50 ms, about five seconds. Queued callbacks run between
            // sleeps, so work waiting on a Synchronize can go on to Invoke.
            for (var tries = 0; Invocations.Count == count && tries < 100; tries++)
            {
                System.Threading.Thread.Sleep(50);
                RunSynchronized();
            }
            // With two invocations already recorded, count is 2 and index 2, the third, is
            // returned. If none arrived in time, this index throws ArgumentOutOfRangeException.
            return Invocations[count];
        }

        public void Dispose()
        {
            // The bridge instance is destroyed first, then the struct holding its callbacks is
            // freed.
            PluginEntryPoints.PWCDestroyInstance(Instance);
            Marshal.FreeHGlobal((IntPtr)Instance);
            Marshal.FreeHGlobal(setupMenuName);
        }

        /// <summary>A string in the host's ANSI encoding, freed on Dispose.</summary>
        public sealed class Ansi : IDisposable
        {
            private readonly IntPtr ptr;
            /// <summary>
            /// StringToHGlobalAnsi encodes with the system ANSI code page.
            /// </summary>
            public Ansi(string text) { ptr = Marshal.StringToHGlobalAnsi(text); }
            public sbyte* Pointer { get { return (sbyte*)ptr; } }
            public void Dispose() { Marshal.FreeHGlobal(ptr); }
        }
    }
}
