/*
 * Declares the native SQLite 2 entry points, plus the C strlen, which the managed provider calls
 * through raw pointers. A statement is run by opening a database, compiling SQL into a virtual
 * machine, optionally binding values, stepping repeatedly, then resetting or finalizing, and
 * finally closing. Error-message out-pointers receive native strings that must be released with
 * sqlite_freemem.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
internal unsafe class Module
{
    /// <summary>
    /// The copy flag chooses between two behaviours. When it is nonzero, SQLite copies the buffer;
    /// when it is zero, the caller must keep the buffer alive while the vm uses it.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int sqlite_bind(sqlite_vm* vm, int index, sbyte* value, int length, int copy);
    
    /// <summary>
    /// tail receives the position just past the first statement, so SQL holding several statements
    /// is compiled one statement at a time.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int sqlite_compile(sqlite* db, sbyte* sql, sbyte** tail, sqlite_vm** vm, sbyte** errorMessage);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int sqlite_reset(sqlite_vm* vm, sbyte** errorMessage);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void sqlite_freemem(void* memory);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public unsafe static extern int sqlite_finalize(sqlite_vm* vm, sbyte** errorMessage);

    /// <summary>
    /// Each call yields one row through arrays owned by the vm, which stay valid only until the
    /// next step or finalize.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern int sqlite_step(sqlite_vm* vm, int* columnCount, sbyte*** values, sbyte*** columnNames);
    
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public unsafe static extern void sqlite_busy_timeout(sqlite* db, int milliseconds);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public unsafe static extern sqlite* sqlite_open(sbyte* fileName, int mode, sbyte** errorMessage);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern void sqlite_close(sqlite* db);

    /// <summary>
    /// Gives the length of a null-terminated native string, such as the strings SQLite returns.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public unsafe static extern uint strlen(sbyte* text);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern sbyte* sqlite_error_string(int errorCode);
}
