/// <summary>
/// Static entry points the native host calls; every one except PWCDestroy forwards its raw
/// arguments unchanged to the matching static method of PluginInterface. The procs for plugin
/// functions, invoke answers, timers, menus and synchronization first write their own name to the
/// debug output, and PWCSynchronizeProc returns PluginInterface's int as is. The instance creation
/// and destruction entry points log nothing.
/// </summary>
internal class PluginEntryPoints {
    internal static unsafe void PWCPluginProc2(TPWPInstance* instance, sbyte* pcArgType, IRTValue** pArgs, int nArg, IRTValue* pRetVal, uint param) {
        System.Diagnostics.Debug.WriteLine("PWCPluginProc2: called");
        PWSPlugin2Net.PluginInterface.CallPluginFunction(instance, pcArgType, pArgs, nArg, pRetVal, param);
    }

    internal static unsafe void PWPInvokeProc(TPWPInstance* instance, exit_state_t state, uint style, sbyte* pcType, sbyte* pcFname, IRTValue* pRetval, uint param) {
        System.Diagnostics.Debug.WriteLine("PWPInvokeProc: called");
        PWSPlugin2Net.PluginInterface.CallInvokeCallback(instance, state, style, pcType, pcFname, pRetval, param);
    }

    internal static unsafe void PWCTimerProc(TPWPInstance* instance, uint handle, uint param) {
        System.Diagnostics.Debug.WriteLine("PWCTimerProc: called");
        PWSPlugin2Net.PluginInterface.CallTimerProc(instance, handle, param);
    }

    internal static unsafe void PWCMenuProc(TPWPInstance* instance, sbyte* item) {
        System.Diagnostics.Debug.WriteLine("PWCMenuProc: called");
        PWSPlugin2Net.PluginInterface.CallMenuProc(instance, item);
    }

    internal static unsafe int PWCSynchronizeProc(TPWPInstance* instance, uint param) {
        System.Diagnostics.Debug.WriteLine("PWCSynchronizeProc: called");
        return PWSPlugin2Net.PluginInterface.CallSynchronizeProc(instance, param);
    }

    internal static unsafe int PWCNewInstance(TPWPInstance* instance, sbyte* vendor, sbyte* type) {
        // Any nonzero result is reduced to 1, so the host only ever sees 0 or 1 here.
        if (0 != PWSPlugin2Net.PluginInterface.NewPluginHost(instance, vendor, type)) {
            return 1;
        } else {
            return 0;
        }
    }

    internal static unsafe void PWCDestroyInstance(TPWPInstance* instance) {
        PWSPlugin2Net.PluginInterface.DestroyPluginHost(instance);
    }

    /// <summary>
    /// Takes no instance and does nothing.
    /// </summary>
    internal static void PWCDestroy() {
    }
}
