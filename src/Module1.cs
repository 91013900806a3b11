/*
 * Two jobs are handled here. The first is the managed startup and shutdown of a module that uses a
 * native C++ runtime. The second is raw byte-offset access to native vectors of scans, peptide
 * records, peptide profiles and 8-byte pairs. On load, InitializeNativeModule counts the appdomain
 * and keeps a failure message in a GCHandle slot, so a thrown exception reports the step that
 * failed. On unload, OnAppDomainUnload runs the app exit callback once, and the last domain out
 * uninitializes the process. Every vector helper reads begin at byte 12, end at byte 16 and
 * capacity at byte 20, and divides the byte span by the element size (64, 208, 268 or 8).
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using CrtImplementationDetails;

internal partial class Module1
{
    /// <summary>
    /// Set to 1 by the Interlocked.Exchange in OnAppDomainUnload, so that method's body runs at
    /// most once until ResetExitGuard clears it. FixedAddressValueType keeps each of these statics
    /// at one fixed address.
    /// </summary>
    [FixedAddressValueType]
    internal static int exitGuard;

    /// <summary>
    /// Only reset to Uninitialized by ResetCurrentProgress in the code shown here.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State currentProgress;

    [FixedAddressValueType]
    internal static bool isInitialized;

    [FixedAddressValueType]
    internal static Progress.State previousProgress;

    /// <summary>
    /// OnAppDomainUnload does nothing while this is zero; only ResetExitRegistered writes it in the
    /// code shown here.
    /// </summary>
    [FixedAddressValueType]
    internal static int exitRegistered;

    [FixedAddressValueType]
    internal static Progress.State startupProgress;

    [FixedAddressValueType]
    internal static Progress.State shutdownProgress;

    /// <summary>
    /// Capacity of the per-domain exit list in entries. _initatexit_app_domain sets it to 32 when
    /// it allocates the 128-byte table.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Encoded pointer to the start of the per-domain exit table. Readers must pass it through
    /// _decode_pointer before dereferencing it.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void** __onexitbegin_app_domain;

    /// <summary>
    /// Equal to __onexitbegin_app_domain right after allocation, which marks the list as empty.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void** __onexitend_app_domain;

    /// <summary>
    /// Raw value of a GCHandle to the exit lock object; null means no handle is stored.
    /// GetExitLockHandle turns it back into a GCHandle.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* exitLockHandle;

    /// <summary>
    /// Counts EnsureExitLock calls not yet matched by DecrementExitLockRef; when it reaches zero
    /// the lock is freed.
    /// </summary>
    [FixedAddressValueType]
    internal static int exitLockRefCount;

    /// <summary>
    /// None of the declarations below has a managed body. Those with DllImport bind to the msvcrt C
    /// runtime by export name, and the rest are native entry points.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint _mainCRTStartup();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _getFiberPtrId();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _amsg_exit(int p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void __security_init_cookie();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static partial void ThrowModuleLoadException(string message, Exception innerException);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ThrowModuleLoadException(string p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void RaiseModuleLoadFailure();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static partial void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static partial void RegisterModuleUninitializer(EventHandler handler);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static partial void _cexit();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void terminate();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe StandardLibrary.basic_string* StringConstruct(StandardLibrary.basic_string* p0, StandardLibrary.basic_string* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void StringDestruct(StandardLibrary.basic_string* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial sbyte* StringCStr(StandardLibrary.basic_string* text);

    [DllImport("msvcrt", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* @new(uint size);

    [DllImport("msvcrt", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void delete(void* pointer);

    /// <summary>
    /// Same export as delete; both names release malloc memory.
    /// </summary>
    [DllImport("msvcrt", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void FreeMemory(void* pointer);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe StandardLibrary.exception* ExceptionConstruct(StandardLibrary.exception* p0, StandardLibrary.exception* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void ExceptionDestruct(StandardLibrary.exception* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial void* _encode_pointer(void* pointer);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe partial void* _decode_pointer(void* pointer);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _encoded_null();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    /// <summary>
    /// Counts bytes up to, but not including, the terminating zero.
    /// </summary>
    [DllImport("msvcrt", EntryPoint = "strlen", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint StringLength(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern unsafe bool IntLess(int* p0, int* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern unsafe bool IosGood(StandardLibrary.ios_base* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int IosFlags(StandardLibrary.ios_base* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int IosWidth(StandardLibrary.ios_base* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int IosWidth(StandardLibrary.ios_base* p0, int p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe StandardLibrary.basic_ostream* StreamEndLine(StandardLibrary.basic_ostream* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe StandardLibrary.basic_string* StringConstruct(StandardLibrary.basic_string* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void IosClear(StandardLibrary.basic_ios* p0, int p1, [MarshalAs(UnmanagedType.U1)] bool p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe StandardLibrary.basic_streambuf* IosRdbuf(StandardLibrary.basic_ios* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe StandardLibrary.basic_ostream* StreamWrite(StandardLibrary.basic_ostream* p0, int p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe StandardLibrary.basic_ostream* StreamWrite(StandardLibrary.basic_ostream* p0, uint p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe StandardLibrary.basic_ostream* StreamFlush(StandardLibrary.basic_ostream* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int BufferPutChar(StandardLibrary.basic_streambuf* p0, sbyte p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void BufferLock(StandardLibrary.basic_streambuf* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte IosFill(StandardLibrary.basic_ios* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void BufferUnlock(StandardLibrary.basic_streambuf* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe StandardLibrary.basic_ostream* IosTie(StandardLibrary.basic_ios* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void StreamSuffix(StandardLibrary.basic_ostream* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int BufferPutString(StandardLibrary.basic_streambuf* p0, sbyte* p1, int p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int __CxxQueryExceptionSize();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __CxxDetectRethrow(void* p0);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int fclose(_iobuf* p0);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe double atof(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe _iobuf* fopen(sbyte* p0, sbyte* p1);

    /// <summary>
    /// strtok keeps its position between calls, so a tokenizing sequence must not be interleaved
    /// with another one.
    /// </summary>
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* strtok(sbyte* p0, sbyte* p1);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* fgets(sbyte* p0, int p1, _iobuf* p2);

    /// <summary>
    /// Bound to abort, so every bounds check below that calls this ends the process instead of
    /// returning.
    /// </summary>
    [DllImport("msvcrt", EntryPoint = "abort", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _invalid_parameter_noinfo();

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int fgetc(_iobuf* p0);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int atoi(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    /// <summary>
    /// A second name for malloc; the result must be released with free through delete or
    /// FreeMemory.
    /// </summary>
    [DllImport("msvcrt", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* AllocateMemory(uint size);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool IsExceptionUncaught();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe StandardLibrary.exception* ExceptionConstruct(StandardLibrary.exception* p0, sbyte** p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe StandardLibrary.exception* ExceptionConstruct(StandardLibrary.exception* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* ExceptionWhat(StandardLibrary.exception* p0);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int feof(_iobuf* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe StandardLibrary.basic_ostream* StreamWrite(StandardLibrary.basic_ostream* p0, float p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe StandardLibrary.basic_ostream* StreamWrite(StandardLibrary.basic_ostream* p0, double p1);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void exit(int p0);

    /// <summary>
    /// Returns true if __native_dllmain_reason still holds uint.MaxValue, or if
    /// __native_vcclrit_reason has been set to anything else. Otherwise it returns true only when
    /// the dllmain reason is neither 0 nor 1; for example, a reason of 1 with no vcclrit reason
    /// gives false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CanRunNativeExit()
    {
        if (__native_dllmain_reason == uint.MaxValue)
        {
            return true;
        }
        if (__native_vcclrit_reason != uint.MaxValue)
        {
            return true;
        }
        return __native_dllmain_reason != 1 && __native_dllmain_reason != 0;
    }

    /// <summary>
    /// Returns 0 for any cookie; the pointer is not dereferenced.
    /// </summary>
    internal static unsafe int PinCookie(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// Startup is needed if process startup is required and not yet done. It is also needed if
    /// native startup is required, has not run, and the native state is still uninitialized.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ShouldRunStartup()
    {
        if ((NeedsProcessStartup() && !isProcessInitialized) || (NeedsNativeStartup() && !isNativeInitialized && __native_startup_state == __enative_startup_state.uninitialized))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Each Reset helper puts one field back to 0, false or Uninitialized, and none of them takes a
    /// lock.
    /// </summary>
    internal static void ResetExitRegistered()
    {
        exitRegistered = 0;
    }

    internal static void ResetExitGuard()
    {
        exitGuard = 0;
    }

    internal static void ResetInitialized()
    {
        isInitialized = false;
    }

    internal static void ResetStartupProgress()
    {
        startupProgress = Progress.State.Uninitialized;
    }

    internal static void ResetPreviousProgress()
    {
        previousProgress = Progress.State.Uninitialized;
    }

    internal static void ResetShutdownProgress()
    {
        shutdownProgress = Progress.State.Uninitialized;
    }

    internal static void ResetCurrentProgress()
    {
        currentProgress = Progress.State.Uninitialized;
    }

    /// <summary>
    /// The message is stored before InitializeProcess runs. If that call throws, a caller that
    /// reads the slot, as InitializeNativeModule does, reports this text.
    /// </summary>
    internal static unsafe void ReportAppDomainInitFailure(LanguageSupport* languageSupport)
    {
        // The cast reads the first four bytes of the LanguageSupport object as its handle slot.
        // CreateHandleSlot must already have filled that slot.
        SetHandleMessage((HandleSlot*)languageSupport, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeProcess();
    }

    [DebuggerStepThrough]
    internal static unsafe void RegisterUnloadEvents(LanguageSupport* languageSupport)
    {
        // This replaces the more general message set earlier, so a failure during registration is
        // reported with this text.
        SetHandleMessage((HandleSlot*)languageSupport, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(OnAppDomainUnload);
    }

    internal static void InvokeAppExit()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs the exit callback before clearing the process flag. It calls _cexit only if this module
    /// started the native runtime, and resets the startup state so a later ShouldRunStartup sees it
    /// as uninitialized. It returns 0 in every path.
    /// </summary>
    internal static unsafe int RunProcessExitCleanup(void* cookie)
    {
        _exit_callback();
        isProcessInitialized = false;
        if (isNativeInitializedByModule)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.uninitialized;
            isNativeInitializedByModule = false;
        }
        // Cleared whether or not this module started the native runtime.
        isNativeInitialized = false;
        return 0;
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    internal static void OnAppDomainUnload(object source, EventArgs arguments)
    {
        // Both checks are needed: registration must have happened, and the exchange lets only the
        // first of repeated or concurrent unload events through.
        if (exitRegistered != 0 && Interlocked.Exchange(ref exitGuard, 1) == 0)
        {
            // Decrementing before the callback lets exactly one domain see zero. With two domains
            // loaded, the first unload moves the count from 2 to 1 and the second from 1 to 0, and
            // only the second uninitializes the process.
            bool isLast = Interlocked.Decrement(ref appDomainCount) == 0;
            _app_exit_callback();
            if (isLast)
            {
                UninitializeProcess();
            }
        }
    }

    /// <summary>
    /// Undoes the domain count taken by a failed InitializeNativeModule and runs the app exit
    /// callback. If the last domain is leaving, it also uninitializes the process. Any failure
    /// during this cleanup is thrown together with the original exception.
    /// </summary>
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void HandleUnloadFailure(LanguageSupport* languageSupport, Exception innerException)
    {
        try
        {
            bool isLast = Interlocked.Decrement(ref appDomainCount) == 0;
            InvokeAppExit();
            if (isLast)
            {
                UninitializeProcess();
            }
        }
        catch (Exception failure)
        {
            ThrowNestedModuleLoadException(innerException, failure);
        }
        catch
        {
            // This catch handles thrown objects that do not derive from Exception, so there is no
            // inner failure to pass on.
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void InitializeNativeModule(LanguageSupport* languageSupport)
    {
        // Records whether the count was incremented, so the catch blocks undo it only when it
        // actually happened.
        bool counted = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // Set first so that a failure in any later step has a message. Later steps such as
            // RegisterUnloadEvents overwrite it with a more specific one.
            SetHandleMessage((HandleSlot*)languageSupport, "The C++ module failed to load.\n");
            // The increment and the flag update sit in a finally block of an empty try. A thread
            // abort cannot fall between them, so counted always matches the real count.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref appDomainCount);
                counted = true;
            }
            InitializeAppDomain(languageSupport);
        }
        catch (Exception ex)
        {
            if (counted)
            {
                HandleUnloadFailure(languageSupport, ex);
            }
            // Reads the slot after cleanup, so the exception carries the last message stored
            // before the failure.
            ThrowModuleLoadException(GetHandleMessage((HandleSlot*)languageSupport), ex);
        }
        catch
        {
            if (counted)
            {
                HandleUnloadFailure(languageSupport, null);
            }
            ThrowModuleLoadException(GetHandleMessage((HandleSlot*)languageSupport), null);
        }
    }

    /// <summary>
    /// Must run before SetHandleMessage or GetHandleMessage use the same object;
    /// FreeHandleSlotPointer releases the handle afterwards.
    /// </summary>
    internal static unsafe LanguageSupport* CreateHandleSlot(LanguageSupport* languageSupport)
    {
        AllocHandleSlot((HandleSlot*)languageSupport);
        return languageSupport;
    }

    internal static unsafe void FreeHandleSlotPointer(LanguageSupport* languageSupport)
    {
        FreeHandle((HandleSlot*)languageSupport);
    }

    [DebuggerStepThrough]
    internal static unsafe HandleSlot* AllocHandleSlot(HandleSlot* slot)
    {
        // A normal handle with no target yet. SetHandleMessage later swaps in the message string.
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(int*)slot = (int)handle.ToPointer();
        return slot;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeHandle(HandleSlot* slot)
    {
        // Zeroing the slot after Free stops a second FreeHandle from freeing the same handle value
        // again.
        IntPtr pointer = new IntPtr(*(int*)slot);
        GCHandle handle = (GCHandle)pointer;
        handle.Free();
        *(int*)slot = 0;
    }

    /// <summary>
    /// The slot is four bytes wide. Each slot helper reads the handle back from it as an int, the
    /// same way AllocHandleSlot wrote it.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe HandleSlot* SetHandleMessage(HandleSlot* slot, string message)
    {
        IntPtr pointer = new IntPtr(*(int*)slot);
        GCHandle handle = (GCHandle)pointer;
        // Replacing the target lets the previous message string be collected.
        handle.Target = message;
        return slot;
    }

    internal static unsafe string GetHandleMessage(HandleSlot* slot)
    {
        IntPtr pointer = new IntPtr(*(int*)slot);
        GCHandle handle = (GCHandle)pointer;
        // Returns null if no message has been stored since the slot was created.
        return (string)handle.Target;
    }

    internal static unsafe sbyte* GetLogicErrorMessage(StandardLibrary.logic_error* error)
    {
        // Reads the standard string member stored 12 bytes into the logic_error object and returns
        // its character buffer.
        return StringCStr((StandardLibrary.basic_string*)((byte*)error + 12));
    }

    /// <summary>
    /// The ValueType return type lets the method return a boxed GCHandle, or null when no handle is
    /// stored.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe ValueType GetExitLockHandle()
    {
        if (exitLockHandle != null)
        {
            return GCHandle.FromIntPtr(new IntPtr(exitLockHandle));
        }
        return null;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasExitLock()
    {
        // The lock counts as present whenever GetExitLockObject returns a non-null object.
        if (GetExitLockObject() == null)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// A new lock object is created only when none exists, and the count is reset to 0 at that
    /// point. The first caller then ends with a count of 1 and a second caller with 2. Every call
    /// must be matched by one DecrementExitLockRef.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe void EnsureExitLock()
    {
        if (!HasExitLock())
        {
            object lockObject = new object();
            // The old handle field is cleared before SetExitLockObject stores the new object.
            exitLockHandle = null;
            SetExitLockObject(lockObject);
            exitLockRefCount = 0;
        }
        exitLockRefCount = exitLockRefCount + 1;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnsureExitLock()
    {
        // The return value tells the caller whether a lock exists after the attempt, not whether
        // this call created it.
        EnsureExitLock();
        return HasExitLock();
    }

    [DebuggerStepThrough]
    internal static void DecrementExitLockRef()
    {
        // When the count reaches zero, FreeExitLock runs. An extra call would push the count below
        // zero without freeing anything.
        exitLockRefCount = exitLockRefCount - 1;
        if (exitLockRefCount == 0)
        {
            FreeExitLock();
        }
    }

    /// <summary>
    /// Allocates a 128-byte table, which holds 32 entries of 4 bytes, and stores its start encoded.
    /// Setting end equal to begin marks the list as empty. Returns 1 on success and 0 when no exit
    /// lock could be obtained.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        int result = 0;
        if (TryEnsureExitLock())
        {
            IntPtr memory = Marshal.AllocHGlobal(128);
            __onexitbegin_m = (void**)_encode_pointer(memory.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32u;
            result = 1;
        }
        return result;
    }

    [DebuggerStepThrough]
    internal static unsafe int _initatexit_app_domain()
    {
        // If no lock is available, the per-domain list fields are left unchanged, yet the method
        // still returns 1.
        if (TryEnsureExitLock())
        {
            IntPtr memory = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (void**)_encode_pointer(memory.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        // ThisModule is used only to reach the module this code lives in.
        return typeof(ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        // Treats the incoming value as a metadata method token, resolves it inside this module,
        // and returns the native entry point of that method.
        IntPtr functionPointer = GetThisModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }

    /// <summary>
    /// Placement form with nothing to release. ConstructPepAt and ConstructScanAt call it on their
    /// failure paths.
    /// </summary>
    internal static unsafe void delete(void* pointer, void* place)
    {
    }

    /// <summary>
    /// Copies a scan field by field into target. It builds a fresh 24-byte peptide vector, copies
    /// each 64-byte record into it, then copies the int at byte 4, the text at byte 8 and the float
    /// at byte 264.
    /// </summary>
    [SpecialName]
    internal static unsafe sScan* CopyScan(sScan* target, sScan* source)
    {
        StandardLibrary.PepRecordVector* peptides;
        // The 24 bytes cover the vector layout up to the capacity field at byte 20.
        StandardLibrary.PepRecordVector* memory = (StandardLibrary.PepRecordVector*)@new(24u);
        bool constructed = false;
        // If ConstructPepRecordVector throws, constructed stays false and the finally block frees
        // the raw memory.
        try
        {
            if (memory != null)
            {
                peptides = ConstructPepRecordVector(memory);
                constructed = true;
            }
            else
            {
                peptides = null;
                constructed = true;
            }
        }
        finally
        {
            if (!constructed)
            {
                delete(memory);
            }
        }
        *(StandardLibrary.PepRecordVector**)target = peptides;
        uint _Pos = 0u;
        StandardLibrary.PepRecordVector* sourcePeptides = *(StandardLibrary.PepRecordVector**)source;
        // Counts elements by shifting the byte span right by 6, that is, dividing by 64. For
        // example, begin 1000 and end 1192 give 192 >> 6 = 3 records.
        uint count = (uint)((*(int*)((byte*)sourcePeptides + 16) - *(int*)((byte*)sourcePeptides + 12)) >> 6);
        // The guard lets an empty source skip the do-while loop entirely.
        if (0u < count)
        {
            do
            {
                // Passes the record at index _Pos of the source vector to PushPepRecord on the new
                // vector owned by target.
                PushPepRecord(*(StandardLibrary.PepRecordVector**)target, GetPepRecordAt(sourcePeptides, _Pos));
                _Pos = _Pos + 1;
                // The source vector pointer is read again on every pass, and the loop bound is
                // recomputed from it.
                sourcePeptides = *(StandardLibrary.PepRecordVector**)source;
            }
            while (_Pos < (uint)((*(int*)((byte*)sourcePeptides + 16) - *(int*)((byte*)sourcePeptides + 12)) >> 6));
        }
        *(int*)((byte*)target + 4) = *(int*)((byte*)source + 4);
        // After the int at byte 4 is copied, the characters at byte 8 are copied one byte at a
        // time, up to and including the zero terminator.
        sbyte* from = (sbyte*)((byte*)source + 8);
        sbyte* to = (sbyte*)((byte*)target + 8);
        sbyte character;
        do
        {
            character = *from;
            *to = character;
            from = from + 1;
            to = to + 1;
        }
        while (character != 0);
        *(float*)((byte*)target + 264) = *(float*)((byte*)source + 264);
        return target;
    }

    internal static unsafe void ReleasePepProfile(sPepProfile* profile)
    {
        // Frees only the block whose pointer sits at byte 200; the 208-byte profile itself is not
        // released.
        FreeMemory(*(void**)((byte*)profile + 200));
    }

    internal static unsafe double InterpolateLinear(CKronik2* instance, int x1, int x2, double y1, double y2, int x)
    {
        // The integer difference is converted to double, so equal x1 and x2 give infinity or NaN
        // rather than an exception.
        double slope = (y2 - y1) / (x2 - x1);
        // Line through (x1, y1) and (x2, y2) evaluated at x. For example, (2, 10), (4, 20) and x =
        // 3 give a slope of 5 and a result of 20 - 20 + 15 = 15.
        return y2 - x2 * slope + x * slope;
    }

    internal static unsafe StandardLibrary.PepRecordIterator* GetPepRecordBegin(StandardLibrary.PepRecordVector* vector, StandardLibrary.PepRecordIterator* iterator)
    {
        // Reads begin first and checks that it does not lie past end. The iterator then gets the
        // vector's first four bytes in its first field and begin in its second.
        PepRecord* first = *(PepRecord**)((byte*)vector + 12);
        *(int*)iterator = 0;
        if (first > *(PepRecord**)((byte*)vector + 16))
        {
            _invalid_parameter_noinfo();
        }
        *(int*)iterator = *(int*)vector;
        *(PepRecord**)((byte*)iterator + 4) = first;
        return iterator;
    }

    internal static unsafe uint GetElementCount(StandardLibrary.PepProfileVector* vector)
    {
        // The byte span divided by the 208-byte profile size; for example, a span of 624 bytes
        // gives 3.
        return (uint)((*(int*)((byte*)vector + 16) - *(int*)((byte*)vector + 12)) / 208);
    }

    /// <summary>
    /// Aborts unless _Pos is below the element count. Otherwise it returns begin plus _Pos times
    /// 268, so _Pos 2 lands at begin + 536.
    /// </summary>
    internal static unsafe sScan* GetScanAt(StandardLibrary.ScanVector* vector, uint _Pos)
    {
        if (_Pos >= (uint)((*(int*)((byte*)vector + 16) - *(int*)((byte*)vector + 12)) / 268))
        {
            _invalid_parameter_noinfo();
        }
        return (sScan*)(*(byte**)((byte*)vector + 12) + _Pos * 268);
    }

    internal static unsafe iTwo* GetTwoAt(StandardLibrary.TwoVector* vector, uint _Pos)
    {
        // The right shift by 3 divides the span by the 8-byte pair size.
        if (_Pos >= (uint)((*(int*)((byte*)vector + 16) - *(int*)((byte*)vector + 12)) >> 3))
        {
            _invalid_parameter_noinfo();
        }
        return (iTwo*)(*(byte**)((byte*)vector + 12) + _Pos * 8);
    }

    /// <summary>
    /// Drops the last pair by moving end back 8 bytes, without touching the element's contents.
    /// </summary>
    internal static unsafe void ShrinkEnd(StandardLibrary.TwoVector* vector)
    {
        int last = *(int*)((byte*)vector + 16);
        // Masking with -8 clears the low three bits, so the test passes only when at least 8 bytes
        // are in use. A span of 16 moves end back by 8, while a span of 0 or 4 leaves it
        // unchanged.
        if (((last - *(int*)((byte*)vector + 12)) & -8) != 0)
        {
            *(int*)((byte*)vector + 16) = last - 8;
        }
    }

    /// <summary>
    /// Each FreeBuffer helper frees the block pointed to by the buffer's first field; the buffer
    /// structure itself stays allocated.
    /// </summary>
    internal static unsafe void FreeBufferF(StandardLibrary.bf* buffer)
    {
        delete(*(void**)buffer);
    }

    internal static unsafe void FreeBufferH(StandardLibrary.bh* buffer)
    {
        delete(*(void**)buffer);
    }

    internal static unsafe void FreeBufferJ(StandardLibrary.bj* buffer)
    {
        delete(*(void**)buffer);
    }

    internal static unsafe void FreeBufferL(StandardLibrary.bl* buffer)
    {
        delete(*(void**)buffer);
    }

    /// <summary>
    /// Walks from _First to _Last in 208-byte steps and frees each profile's block at byte 200. The
    /// profiles' own storage is not released, and an empty range does nothing.
    /// </summary>
    internal static unsafe void DestroyPepRange(StandardLibrary.PepProfileVector* vector, sPepProfile* _First, sPepProfile* _Last)
    {
        sPepProfile* current = _First;
        if (_First != _Last)
        {
            do
            {
                FreeMemory(*(void**)((byte*)current + 200));
                current = (sPepProfile*)((byte*)current + 208);
            }
            while (current != _Last);
        }
    }

    /// <summary>
    /// Frees each element's byte-200 block, then the element array, then zeroes begin, end and
    /// capacity. A vector whose begin is null only has its three fields zeroed.
    /// </summary>
    internal static unsafe void ClearPepVector(StandardLibrary.PepProfileVector* vector)
    {
        sPepProfile* first = *(sPepProfile**)((byte*)vector + 12);
        if (first != null)
        {
            sPepProfile* _Last = *(sPepProfile**)((byte*)vector + 16);
            sPepProfile* current = first;
            if (current != _Last)
            {
                do
                {
                    FreeMemory(*(void**)((byte*)current + 200));
                    current = (sPepProfile*)((byte*)current + 208);
                }
                while (current != _Last);
            }
            // The array is released only after every element's own block has been freed, because
            // those pointers live inside it.
            delete(*(void**)((byte*)vector + 12));
        }
        *(int*)((byte*)vector + 12) = 0;
        *(int*)((byte*)vector + 16) = 0;
        *(int*)((byte*)vector + 20) = 0;
    }

    internal static unsafe void ClearScanVector(StandardLibrary.ScanVector* vector)
    {
        // The scans are destroyed through DestroyScans with the allocator at byte 8 before the
        // array holding them is freed.
        sScan* first = *(sScan**)((byte*)vector + 12);
        if (first != null)
        {
            StandardLibrary._Nonscalar_ptr_iterator_tag tag = default;
            DestroyScans(first, *(sScan**)((byte*)vector + 16), (StandardLibrary.ScanAllocator*)((byte*)vector + 8), tag);
            delete(*(void**)((byte*)vector + 12));
        }
        *(int*)((byte*)vector + 12) = 0;
        *(int*)((byte*)vector + 16) = 0;
        *(int*)((byte*)vector + 20) = 0;
    }

    /// <summary>
    /// The count plays no part, because free releases a block from its pointer alone.
    /// </summary>
    internal static unsafe void FreePepBlock(StandardLibrary.PepRecordAllocator* allocator, PepRecord* _Ptr, uint count)
    {
        delete(_Ptr);
    }

    internal static unsafe void FreePepProfileBlock(StandardLibrary.PepProfileAllocator* allocator, sPepProfile* _Ptr, uint count)
    {
        delete(_Ptr);
    }

    internal static unsafe void DestroyScanRange(StandardLibrary.ScanVector* vector, sScan* _First, sScan* _Last)
    {
        StandardLibrary._Nonscalar_ptr_iterator_tag tag = default;
        // Like ClearScanVector, it passes the allocator stored at byte 8 of the vector.
        DestroyScans(_First, _Last, (StandardLibrary.ScanAllocator*)((byte*)vector + 8), tag);
    }

    internal static unsafe void FreeScanBlock(StandardLibrary.ScanAllocator* allocator, sScan* _Ptr, uint count)
    {
        delete(_Ptr);
    }

    internal static unsafe void FreeTwoBlock(StandardLibrary.TwoAllocator* allocator, iTwo* _Ptr, uint count)
    {
        delete(_Ptr);
    }

    /// <summary>
    /// Copies front to back with AssignPepProfile and returns the end of the destination range. For
    /// a 416-byte source span the result is _Dest + 416, two elements on. Overlapping ranges copy
    /// correctly only when _Dest is at or before _First.
    /// </summary>
    internal static unsafe sPepProfile* CopyPepForward(sPepProfile* _First, sPepProfile* _Last, sPepProfile* _Dest)
    {
        sPepProfile* end = (sPepProfile*)(((nint)_Last - (nint)_First) / 208 * 208 + (nint)_Dest);
        sPepProfile* current = _First;
        if (_First != _Last)
        {
            // Adding this fixed byte offset to each source element gives its matching destination
            // slot.
            nint offset = (nint)_Dest - (nint)_First;
            do
            {
                AssignPepProfile((sPepProfile*)(offset + (nint)current), current);
                current = (sPepProfile*)((byte*)current + 208);
            }
            while (current != _Last);
        }
        return end;
    }

    /// <summary>
    /// _Dest marks the end of the destination range. Elements are copied from last to first, and
    /// the start of the destination is returned. Overlapping ranges copy correctly when the
    /// destination lies after the source.
    /// </summary>
    internal static unsafe sPepProfile* CopyPepBackward(sPepProfile* _First, sPepProfile* _Last, sPepProfile* _Dest)
    {
        sPepProfile* start = (sPepProfile*)((nint)_Dest - ((nint)_Last - (nint)_First) / 208 * 208);
        sPepProfile* current = _Last;
        if (_First != _Last)
        {
            nint offset = (nint)_Dest - (nint)_Last;
            do
            {
                // The pointer steps back before each copy, because _Last points one element past
                // the range.
                current = (sPepProfile*)((byte*)current - 208);
                AssignPepProfile((sPepProfile*)(offset + (nint)current), current);
            }
            while (current != _First);
        }
        return start;
    }

    /// <summary>
    /// Same backward copy as CopyPepBackward, but uses 268-byte scans and AssignScan.
    /// </summary>
    internal static unsafe sScan* CopyScanBackward(sScan* _First, sScan* _Last, sScan* _Dest)
    {
        sScan* start = (sScan*)((nint)_Dest - ((nint)_Last - (nint)_First) / 268 * 268);
        sScan* current = _Last;
        if (_First != _Last)
        {
            nint offset = (nint)_Dest - (nint)_Last;
            do
            {
                current = (sScan*)((byte*)current - 268);
                AssignScan((sScan*)(offset + (nint)current), current);
            }
            while (current != _First);
        }
        return start;
    }

    /// <summary>
    /// Copy-constructs a profile in place at _Ptr, and does nothing when _Ptr is null. If
    /// CopyPepProfile throws, the finally block calls the placement delete, which releases nothing.
    /// </summary>
    internal static unsafe void ConstructPepAt(StandardLibrary.PepProfileAllocator* allocator, sPepProfile* _Ptr, sPepProfile* _Val)
    {
        bool constructed = false;
        try
        {
            if (_Ptr == null)
            {
                constructed = true;
            }
            else
            {
                CopyPepProfile(_Ptr, _Val);
                constructed = true;
            }
        }
        finally
        {
            if (!constructed)
            {
                delete(_Ptr, _Ptr);
            }
        }
    }

    /// <summary>
    /// Copy-constructs a scan in place with CopyScan, so the new scan gets its own peptide vector.
    /// A null _Ptr is skipped, and a throw from CopyScan reaches the placement delete in the
    /// finally block.
    /// </summary>
    internal static unsafe void ConstructScanAt(StandardLibrary.ScanAllocator* allocator, sScan* _Ptr, sScan* _Val)
    {
        bool constructed = false;
        try
        {
            if (_Ptr == null)
            {
                constructed = true;
            }
            else
            {
                CopyScan(_Ptr, _Val);
                constructed = true;
            }
        }
        finally
        {
            if (!constructed)
            {
                delete(_Ptr, _Ptr);
            }
        }
    }
}
