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
    /// Maps an instance's Id to its host. All hosts share the single static plugin object.
    /// </summary>
    private static readonly Dictionary<uint, PluginHost> pInsts = new Dictionary<uint, PluginHost>();

    private static IPlugin plugin;

    /// <summary>
    /// Set by SetPluginAssembly; it must be set before the first NewPluginHost, which passes it to
    /// Assembly.Load.
    /// </summary>
    private static string assemblyName; 

    public static void SetPluginAssembly( sbyte* name ) 
    {
        assemblyName = NativeInterop.ToManagedString( name );
    }

    public static void CallPluginFunction(TPWPInstance* instance, sbyte* type, IRTValue** parameters, int count, IRTValue* retval, uint param) 
    {
        // Calls for an instance without a host are dropped. Parameters are wrapped in host order,
        // and a count of 0 gives an empty list.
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

    public static void CallTimerProc( TPWPInstance* instance, uint id, uint param ) 
    {
        if ( PluginHostExists( instance ) ) { 
            GetPluginHost( instance ).Callback_Timer( instance, id, param );
        } 
    }

    public static void CallInvokeCallback(TPWPInstance *instance, exit_state_t state, uint style, sbyte *pcType, sbyte *pcFname, IRTValue *pRetval, uint param)
    {

        if ( PluginHostExists( instance ) ) {

            RTValue rtvalue = new RTValue( pRetval ); 

            // style, pcType and pcFname are not forwarded; the host sees only the result and the
            // callback key.
            GetPluginHost( instance ).Callback_Invoke( instance, state, rtvalue, param );
        }
    }

    public static void CallMenuProc(TPWPInstance* instance, sbyte* menu)
    {

        if ( PluginHostExists( instance ) ) {

            using ( msclr.interop.marshal_context mc = new msclr.interop.marshal_context() )
            {
                // A null menu pointer yields a null string.
                String menustr = mc.PtrToString( menu );
                GetPluginHost( instance ).Callback_Menu(instance, menustr);
            }
        }
    }

    public static int CallSynchronizeProc(TPWPInstance *instance, uint param)
    {
        if ( PluginHostExists( instance ) ) {
            return GetPluginHost( instance ).Callback_Synchronize( instance, param );
        }
        else {
            // Same value Callback_Synchronize returns for an unknown key.
            return -1; 
        }
    }

    public static bool PluginHostExists(TPWPInstance* instance)
    {
        // Matches by the Id field, not by pointer address, so a host is still found when the host
        // passes a different pointer for the same Id.
        return pInsts.ContainsKey( instance->Id );
    }

    public static PluginHost GetPluginHost(TPWPInstance* instance)
    {
        // Throws KeyNotFoundException when there is no host, so callers check PluginHostExists
        // first.
        return pInsts[ instance->Id ];
    }

    /// <summary>
    /// Loads the plugin assembly and creates its IPlugin the first time, then a host for this
    /// instance. Returns 1 when a host was made, 0 when not.
    /// </summary>
    public static int NewPluginHost(TPWPInstance* instance, sbyte* vendor, sbyte* type)
    {
        try {
            if ( plugin == null ) {
                System.Reflection.Assembly asm = System.Reflection.Assembly.Load( assemblyName );
                // Takes the first concrete class that implements IPlugin, in GetTypes order.
                // Activator.CreateInstance requires it to have a public parameterless constructor.
                foreach ( Type t in asm.GetTypes() ) {
                    if ( t.IsClass && !t.IsAbstract && typeof( IPlugin ).IsAssignableFrom( t ) ) {
                        plugin = (IPlugin)Activator.CreateInstance( t );
                        break;
                    }
                }
                if ( plugin == null ) {
                    return 0;
                }
            }
            // Indexer assignment, so a repeated Id overwrites the mapping instead of throwing.
            pInsts[ instance->Id ] = new PluginHost( plugin, instance );
            return 1;
        }
        catch ( Exception ex ) {
            // Also receives the rethrown exception from the PluginHost constructor.
            System.Diagnostics.Debug.WriteLine( "PWSPlugin2Net::PluginInterface::NewPluginHost: " + ex );
            return 0;
        }
    }

    /// <summary>
    /// Disposes and forgets the instance's host; with the last host gone, the plugin is destroyed
    /// too, so that its own threads end.
    /// </summary>
    public static void DestroyPluginHost(TPWPInstance* instance)
    {
        if ( PluginHostExists( instance ) ) {
            PluginHost host = GetPluginHost( instance );
            // Removed before Dispose, so callbacks arriving during disposal fail PluginHostExists
            // and are dropped.
            pInsts.Remove( instance->Id );
            host.Dispose();
        }
        // Checked even when this instance had no host.
        if ( pInsts.Count == 0 && plugin != null ) {
            IPlugin last = plugin;
            // Cleared before Destroy, so a later NewPluginHost loads the plugin anew even if
            // Destroy throws.
            plugin = null;
            last.Destroy();
        }
    }

} // unsafe class PluginInterface
}
