// Stand-in for the plugin SDK of the native host program, which can't be had here: only the types
// that the bridge names, in the global namespace as it names them. The host's calls are function
// pointers (IntPtr) that the bridge turns into the Cdecl delegates below.
using System;
using System.Runtime.InteropServices;

/// <summary>How the host ended a function that a plugin asked it to run.</summary>
public enum exit_state_t : int
{
    Succeed = 1,
    Cancel = 2,
    FatalError = 3
}

/// <summary>The host's value; opaque to the bridge.</summary>
public struct IRTValue
{
}

/// <summary>The host's array; opaque to the bridge.</summary>
public struct IRTArray
{
}

/// <summary>What the host hands a plugin instance: its key and the host's calls.</summary>
public struct TPWPInstance
{
    public uint Id;
    public IntPtr AddMenu;
    public IntPtr GetSetupMenuName;
    public IntPtr Synchronize;
    public IntPtr Invoke;
}

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate int PWPAddMenu(TPWPInstance* instance, char* name, int style, int position);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate char* PWPGetSetupMenuName(TPWPInstance* instance);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate void PWPSynchronize(TPWPInstance* instance, uint param);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate int PWPInvoke(TPWPInstance* instance, uint style, char* type, char* fname, char** args, int count, uint param);
