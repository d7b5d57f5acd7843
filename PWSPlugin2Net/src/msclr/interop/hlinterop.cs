/*
 * marshal_context keeps a list of holder objects and disposes each one when it is disposed, so
 * memory handed out through it lives as long as the using block around it, as in CallMenuProc.
 * PtrToString measures a zero-terminated byte string and converts it through NativeInterop.
 * StringToPtr makes a UTF-16 copy owned by a UnicodeStringHolder. NativeMemoryHolder releases its
 * memory through NativeInterop.FreeMemory.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using PWSPlugin2Net;
using System.Runtime.ExceptionServices;

namespace msclr.interop
{
    internal class context_node_base {
        public static bool _Needs_Context = true;
    }

    internal class marshal_context : IDisposable {

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) 
        {
            if ( disposing )
            {
                CleanUp();
            }
        }

        private void CleanUp()
        {
            // Items that do not implement IDisposable are left alone.
            foreach ( var item in this._clean_up_list )
            {
                var disposable = item as System.IDisposable;
                if ( disposable != null )
                {
                    disposable.Dispose();
                }
            }
        }

        internal readonly LinkedList<Object> _clean_up_list = new LinkedList<object>();

        public unsafe String PtrToString(sbyte* _from) 
        {
            String  retVal;

            if ( _from == null )
            {
                retVal = null;
            }
            else
            {
                sbyte* p = _from;
                // Walks to the terminating zero: for a first byte of 0, p stays at _from and count
                // is 0; for two bytes before the zero, count is 2.
                if ( *_from != 0)
                {
                    do
                    {
                        p++;
                    }
                    while ( (*p) != 0 );
                }

                var count = (int)(p - _from);
                // count excludes the terminator, and the explicit length is passed to the
                // conversion.
                retVal = PWSPlugin2Net.NativeInterop.ToManagedString( _from, (uint)count);
            }

            return retVal;

        }

        /// <summary>
        /// Copies the string to unmanaged UTF-16 memory that stays valid until this context is
        /// disposed; null gives null.
        /// </summary>
        public unsafe char* StringToPtr(String _from)
        {
            char* _to;
            // The holder's constructor writes the new pointer into _to through its address, then
            // the holder joins the cleanup list.
            _clean_up_list.AddLast(new UnicodeStringHolder(&_to, _from));
            return _to;
        }

        public class PendingCleanupToken
        {
        }

        public class ReleaseToken
        {
        }
    };

	internal unsafe class UnicodeStringHolder : context_node_base, IDisposable
	{
		public UnicodeStringHolder(char** _to_object, String _from_object)
		{
			// Allocated with StringToHGlobalUni, so it is released with FreeHGlobal; a null string
			// gives IntPtr.Zero.
			IntPtr _new_object = Marshal.StringToHGlobalUni(_from_object);
            _ip = _new_object;
            *_to_object = (char*)_ip.ToPointer();
		}

    public void Dispose()
    {
			Dispose(true);
			GC.SuppressFinalize(this);
    }

		void __dispose()
		{
			// The zero check covers the null-string case, where nothing was allocated.
			if (_ip != IntPtr.Zero)
				Marshal.FreeHGlobal(_ip);
		}

    [HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
      // Both branches free the same memory.
      if ( disposing )
        this.__dispose();
      else
        this.__dispose();
		}

		private IntPtr _ip;
	};

	internal unsafe class NativeMemoryHolder : context_node_base, IDisposable
	{
    public void Dispose()
    {
			Dispose(true);
			GC.SuppressFinalize(this);
    }

		void __dispose()
		{
			    // Frees through NativeInterop instead of Marshal because that class releases this
			    // memory.
			    NativeInterop.FreeMemory( (void*)_ptr );
		}

    [HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
            // Both branches end in NativeInterop.FreeMemory on _ptr.
            if ( disposing ) // destructor
            {
                    NativeInterop.FreeMemory( (void*)_ptr );
            }
            else // finalizer
            {
                    this.__dispose();
            }
		}

		private sbyte* _ptr;
	};
}
