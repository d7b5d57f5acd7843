// Stand-in for the native host program that loads the bridge, which can't be had here. It fills one
// TPWPInstance with its calls, creates the plugin instance through the bridge's entry points, and
// runs the work that the plugin asks for on its main thread, as a host's UI thread does. Standard
// input takes "menu N" and "quit".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Host
{
    internal static unsafe class Program
    {
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private static readonly List<string> menus = new List<string>();
        private static readonly IntPtr setupMenuName = Marshal.StringToHGlobalUni("Settings");
        private static TPWPInstance* instance;

        // Kept alive as long as the bridge may call them.
        private static readonly PWPAddMenu addMenu = AddMenu;
        private static readonly PWPGetSetupMenuName getSetupMenuName = inst => (char*)setupMenuName;
        private static readonly PWPSynchronize synchronize = Synchronize;
        private static readonly PWPInvoke invoke = Invoke;

        private static void Main(string[] args)
        {
            instance = (TPWPInstance*)Marshal.AllocHGlobal(sizeof(TPWPInstance));
            instance->Id = 1;
            instance->AddMenu = Marshal.GetFunctionPointerForDelegate(addMenu);
            instance->GetSetupMenuName = Marshal.GetFunctionPointerForDelegate(getSetupMenuName);
            instance->Synchronize = Marshal.GetFunctionPointerForDelegate(synchronize);
            instance->Invoke = Marshal.GetFunctionPointerForDelegate(invoke);

            var assembly = args.Length > 0 ? args[0] : "P2PQRelayClient_Net";
            WithAnsi(assembly, name => PWSPlugin2Net.PluginInterface.SetPluginAssembly(name));
            WithAnsi("Host", word => Console.WriteLine("PWCNewInstance(" + assembly + "): " + PluginEntryPoints.PWCNewInstance(instance, word, word)));

            new Thread(ReadCommands) { IsBackground = true }.Start();
            foreach (var job in work.GetConsumingEnumerable())
            {
                job();
            }
            // The process ends, as the host's does, even while a plugin's own window is open.
            Environment.Exit(0);
        }

        private static void ReadCommands()
        {
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = line.Trim().Split(' ');
                int number;
                if (words.Length == 2 && words[0] == "menu" && int.TryParse(words[1], out number))
                {
                    work.Add(() => CallMenu(number));
                }
                else
                {
                    Console.WriteLine("commands: menu N, quit");
                }
            }
            work.Add(() =>
            {
                PluginEntryPoints.PWCDestroyInstance(instance);
                PluginEntryPoints.PWCDestroy();
                Console.WriteLine("destroyed");
            });
            work.CompleteAdding();
        }

        private static void CallMenu(int number)
        {
            if (number < 1 || number > menus.Count)
            {
                Console.WriteLine("no menu item " + number);
                return;
            }
            WithAnsi(menus[number - 1], item => PluginEntryPoints.PWCMenuProc(instance, item));
        }

        private static int AddMenu(TPWPInstance* inst, char* name, int style, int position)
        {
            menus.Add(new string(name));
            Console.WriteLine("menu " + menus.Count + ": " + menus[menus.Count - 1].Replace("\n", " > "));
            return 1;
        }

        private static void Synchronize(TPWPInstance* inst, uint param)
        {
            work.Add(() => PluginEntryPoints.PWCSynchronizeProc(instance, param));
        }

        private static int Invoke(TPWPInstance* inst, uint style, char* type, char* fname, char** args, int count, uint param)
        {
            var typeText = new string(type);
            var name = new string(fname);
            var texts = new string[count];
            for (int i = 0; i < count; i++)
            {
                texts[i] = new string(args[i]);
            }
            work.Add(() =>
            {
                Console.WriteLine(name + "(" + string.Join(", ", texts) + ")");
                WithAnsi(typeText, typeAnsi => WithAnsi(name, nameAnsi =>
                    PluginEntryPoints.PWPInvokeProc(instance, (exit_state_t)1, style, typeAnsi, nameAnsi, null, param)));
            });
            return 1;
        }

        private delegate void AnsiUser(sbyte* text);

        /// <summary>Hands text to use as the host's ANSI string, freed afterwards.</summary>
        private static void WithAnsi(string text, AnsiUser use)
        {
            var ansi = Marshal.StringToHGlobalAnsi(text);
            try
            {
                use((sbyte*)ansi);
            }
            finally
            {
                Marshal.FreeHGlobal(ansi);
            }
        }
    }
}
