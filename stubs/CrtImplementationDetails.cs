// Stand-in for the C++/CLI runtime and the C runtime that a mixed assembly links: the module's start
// (its static constructor), per-process and per-domain start-up and exit tables, the exit lock, and the
// natives whose work is theirs. Not Kronik2's code.
using System;
using System.Runtime.InteropServices;
using CrtImplementationDetails;

namespace CrtImplementationDetails
{
    internal class Progress
    {
        internal enum State
        {
            Uninitialized
        }
    }

    // One GCHandle value, kept as an int.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct LanguageSupport
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct HandleSlot
    {
    }

    internal class ThisModule
    {
    }

    internal class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

internal struct _EXCEPTION_POINTERS
{
}

internal struct _iobuf
{
}

internal struct _s__ThrowInfo
{
}

internal enum __enative_startup_state
{
    uninitialized,
    initialized
}

internal partial class Module1
{
    internal static bool isProcessInitialized;

    internal static bool isNativeInitialized;

    internal static bool isNativeInitializedByModule;

    // Initialized app domains.
    internal static int appDomainCount;

    // The process exit table: encoded begin and end, and its size.
    internal static unsafe void** __onexitbegin_m;

    internal static unsafe void** __onexitend_m;

    internal static uint __exit_list_size;

    internal static uint __native_dllmain_reason = uint.MaxValue;

    internal static uint __native_vcclrit_reason = uint.MaxValue;

    internal static __enative_startup_state __native_startup_state;

    internal static readonly int pointerCookie = new Random().Next();

    static unsafe Module1()
    {
        LanguageSupport languageSupport;
        CreateHandleSlot(&languageSupport);
        try
        {
            InitializeNativeModule(&languageSupport);
        }
        finally
        {
            FreeHandleSlotPointer(&languageSupport);
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsProcessStartup()
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsNativeStartup()
    {
        return true;
    }

    internal static void InitializeProcess()
    {
        __native_startup_state = __enative_startup_state.initialized;
        isNativeInitialized = true;
        isNativeInitializedByModule = true;
        _initatexit_m();
        isProcessInitialized = true;
    }

    internal static unsafe void InitializeAppDomain(LanguageSupport* languageSupport)
    {
        ResetExitRegistered();
        ResetExitGuard();
        ResetInitialized();
        ResetStartupProgress();
        ResetPreviousProgress();
        ResetShutdownProgress();
        ResetCurrentProgress();
        if (ShouldRunStartup())
        {
            ReportAppDomainInitFailure(languageSupport);
        }
        _initatexit_app_domain();
        RegisterUnloadEvents(languageSupport);
        exitRegistered = 1;
        isInitialized = true;
    }

    internal static unsafe void UninitializeProcess()
    {
        if (isProcessInitialized)
        {
            RunProcessExitCleanup(null);
        }
    }

    internal static unsafe void _exit_callback()
    {
        FreeExitTable(ref __onexitbegin_m, ref __onexitend_m, ref __exit_list_size);
    }

    internal static unsafe void _app_exit_callback()
    {
        FreeExitTable(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
    }

    internal static unsafe void FreeExitTable(ref void** begin, ref void** end, ref uint size)
    {
        if (size != 0u)
        {
            Marshal.FreeHGlobal((IntPtr)_decode_pointer(begin));
            begin = null;
            end = null;
            size = 0u;
            DecrementExitLockRef();
        }
    }

    internal static unsafe void SetExitLockObject(object lockObject)
    {
        if (exitLockHandle == null)
        {
            exitLockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(lockObject)).ToPointer();
        }
        else
        {
            GCHandle handle = GCHandle.FromIntPtr(new IntPtr(exitLockHandle));
            handle.Target = lockObject;
        }
    }

    internal static object GetExitLockObject()
    {
        ValueType handle = GetExitLockHandle();
        return handle == null ? null : ((GCHandle)handle).Target;
    }

    internal static unsafe void FreeExitLock()
    {
        GCHandle.FromIntPtr(new IntPtr(exitLockHandle)).Free();
        exitLockHandle = null;
    }

    public static partial void ThrowModuleLoadException(string message, Exception innerException)
    {
        throw new ModuleLoadException(message, innerException);
    }

    public static partial void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        throw new ModuleLoadException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", nestedException ?? innerException);
    }

    public static partial void RegisterModuleUninitializer(EventHandler handler)
    {
        AppDomain.CurrentDomain.DomainUnload += handler;
        AppDomain.CurrentDomain.ProcessExit += handler;
    }

    /// <summary>
    /// This stub only flushes Console.Out. The C runtime's _cexit also runs the functions
    /// registered with atexit and _onexit, then returns without ending the process.
    /// </summary>
    public static partial void _cexit()
    {
        Console.Out.Flush();
    }

    /// <summary>
    /// Here encoding is a XOR with a random cookie, so encoding and decoding are the same step. The
    /// C runtime routes this through the Windows EncodePointer.
    /// </summary>
    public static unsafe partial void* _encode_pointer(void* pointer)
    {
        return (void*)((nint)pointer ^ pointerCookie);
    }

    public static unsafe partial void* _decode_pointer(void* pointer)
    {
        return (void*)((nint)pointer ^ pointerCookie);
    }
}
