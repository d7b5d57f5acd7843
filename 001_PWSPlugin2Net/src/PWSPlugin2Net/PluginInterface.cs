// ==========================================================================
//	CPPtoCLICallbacks.cs

using System;
using System.Collections.Generic;
using PWSPlugin2Net;
using System.Windows.Forms;

namespace PWSPlugin2Net
{
unsafe public partial class PluginInterface
{
    /// <summary>
    /// Maps a host-side key to its plugin host; every entry point below looks the host up here and
    /// does nothing when none is registered.
    /// </summary>
    private static readonly Dictionary<uint, PluginHost> pInsts = new Dictionary<uint, PluginHost>();

    private static IPlugin plugin;

    private static string assemblyName; 

    public static void SetPluginAssembly( sbyte* name ) 
    {
        assemblyName = Module1.ToManagedString( name );
    }

    /// <summary>
    /// Wraps each native parameter and the return slot in RTValue before dispatch; with count zero
    /// the list is empty but retval is still wrapped.
    /// </summary>
    public static void CallPluginFunction(TPWPInstance* instance, sbyte* type, IRTValue** parameters, int count, IRTValue* retval, uint param) 
    {
        if ( PluginHostExists( instance ) ) { 
            List<RTValue> rtparams = new List<RTValue>();

            for ( int i = 0 ; i < count ; ++ i)
            { 
                RTValue rtvalue = new RTValue( parameters[i] ); 
                rtparams.Add( rtvalue ); 
            }

            RTValue rtretval = new RTValue( retval ); 

            GetPluginHost( instance ).Callback_PluginFunction( instance, rtparams, rtretval, param );
        }
    }

    /// <summary>
    /// Ticks for an instance with no registered host are dropped silently.
    /// </summary>
    public static void CallTimerProc( TPWPInstance* instance, uint id, uint param ) 
    {
        if ( PluginHostExists( instance ) ) { 
            GetPluginHost( instance ).Callback_Timer( instance, id, param );
        } 
    }

    /// <summary>
    /// Only the exit state, return value and param reach the host; style, pcType and pcFname are
    /// not forwarded.
    /// </summary>
    public static void CallInvokeCallback(TPWPInstance *instance, exit_state_t state, uint style, sbyte *pcType, sbyte *pcFname, IRTValue *pRetval, uint param)
    {

        if ( PluginHostExists( instance ) ) {

            RTValue rtvalue = new RTValue( pRetval ); 

            GetPluginHost( instance ).Callback_Invoke( instance, state, rtvalue, param );
        }
    }

    public static void CallMenuProc(TPWPInstance* instance, sbyte* menu)
    {

        if ( PluginHostExists( instance ) ) {

            // The marshal context is disposed after the menu call returns, so anything it holds
            // stays valid for the whole call.
            using ( msclr.interop.marshal_context mc = new msclr.interop.marshal_context() )
            {
                String menustr = mc.PtrToString( menu );
                GetPluginHost( instance ).Callback_Menu(instance, menustr);
            }
        }
    }

    /// <summary>
    /// Returns -1 when the instance has no host, the same value the host returns for an unknown
    /// key.
    /// </summary>
    public static int CallSynchronizeProc(TPWPInstance *instance, uint param)
    {
        if ( PluginHostExists( instance ) ) {
            return GetPluginHost( instance ).Callback_Synchronize( instance, param );
        }
        else {
            return -1; 
        }
    }

} // unsafe class PluginInterface
}
