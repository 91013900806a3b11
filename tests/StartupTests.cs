/*
 * Checks Module1's start-up and shut-down state. The static constructor starts the module on first
 * use, an unload ends it, and Start repeats the constructor's steps to bring it back. Every test
 * reads and writes Module1's static fields, so parallel runs are turned off, and each test that
 * ends the module starts it again. AppDomain.CreateDomain ties the load-failure test to the .NET
 * Framework.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using CrtImplementationDetails;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class StartupTests
{
    // What the module's static constructor does, for a module that has been shut down.
    static void Start()
    {
        LanguageSupport languageSupport;
        Module1.CreateHandleSlot(&languageSupport);
        try
        {
            Module1.InitializeNativeModule(&languageSupport);
        }
        finally
        {
            Module1.FreeHandleSlotPointer(&languageSupport);
        }
    }

    static void AssertStarted()
    {
        Assert.True(Module1.isInitialized);
        Assert.Equal(1, Module1.appDomainCount);
        Assert.Equal(32u, Module1.__exit_list_size);
        Assert.Equal(32u, Module1.__exit_list_size_app_domain);
        // Each exit table holds one lock reference, and FreeExitTable drops one per non-empty
        // table. Two started tables therefore give 2, and freeing both gives 0.
        Assert.Equal(2, Module1.exitLockRefCount);
        Assert.Equal(__enative_startup_state.initialized, Module1.__native_startup_state);
        Assert.False(Module1.ShouldRunStartup());
    }

    [Fact]
    public void ModuleHasStartedOnFirstUse()
    {
        AssertStarted();
    }

    [Fact]
    public void UnloadEndsTheModuleOnceAndItStartsAgain()
    {
        Module1.OnAppDomainUnload(null, EventArgs.Empty);
        // The second unload must change nothing: the counts stay at 0 rather than going negative.
        Module1.OnAppDomainUnload(null, EventArgs.Empty);
        Assert.Equal(0, Module1.appDomainCount);
        Assert.Equal(0u, Module1.__exit_list_size);
        Assert.Equal(0u, Module1.__exit_list_size_app_domain);
        Assert.Equal(0, Module1.exitLockRefCount);
        Assert.True(Module1.exitLockHandle == null);
        Assert.Equal(__enative_startup_state.uninitialized, Module1.__native_startup_state);
        Assert.True(Module1.ShouldRunStartup());
        Start();
        AssertStarted();
    }

    static void AllocateLockHandle()
    {
        AppDomain.CurrentDomain.SetData("lock", GCHandle.ToIntPtr(GCHandle.Alloc(new object())));
    }

    [Fact]
    public void LoadFailuresSurfaceAsModuleLoadExceptions()
    {
        // An exit lock held in another domain can't be read from this one.
        AppDomain other = AppDomain.CreateDomain("other", null, AppDomain.CurrentDomain.SetupInformation);
        other.DoCallBack(AllocateLockHandle);
        Module1.OnAppDomainUnload(null, EventArgs.Empty);
        // This domain's lock handle is swapped for one allocated in the other domain. Starting is
        // expected to fail on it with an ArgumentException, without counting the domain.
        Module1.exitLockHandle = ((IntPtr)other.GetData("lock")).ToPointer();
        ModuleLoadException failure = Assert.Throws<ModuleLoadException>(() => Start());
        Assert.Equal("The C++ module failed to load while attempting to initialize the default appdomain.\n", failure.Message);
        Assert.IsType<ArgumentException>(failure.InnerException);
        Assert.Equal(0, Module1.appDomainCount);
        Module1.exitLockHandle = null;
        Start();

        // The cleanup after a failed load fails as well: its exit lock is gone.
        Module1.exitLockHandle = null;
        Exception first = new Exception("first");
        // The inner exception must be the one raised during cleanup, not first. This matches
        // ThrowNestedModuleLoadException, which prefers the nested exception over the primary one.
        ModuleLoadException nested = Assert.Throws<ModuleLoadException>(() => Module1.HandleUnloadFailure(null, first));
        Assert.IsType<InvalidOperationException>(nested.InnerException);
        Assert.Equal(0u, Module1.__exit_list_size);
        Module1.RunProcessExitCleanup(null);
        Start();
        AssertStarted();
    }

    [Fact]
    public void HandleSlotKeepsTheLastMessage()
    {
        HandleSlot slot;
        Module1.AllocHandleSlot(&slot);
        Module1.SetHandleMessage(&slot, "first");
        Module1.SetHandleMessage(&slot, "second");
        Assert.Equal("second", Module1.GetHandleMessage(&slot));
        Module1.FreeHandle(&slot);
        // Freeing zeroes the 4-byte slot that held the handle.
        Assert.Equal(0, *(int*)&slot);
    }

    [Fact]
    public void MethodTokenResolvesToItsFunctionPointer()
    {
        MethodInfo method = typeof(Module1).GetMethod("InterpolateLinear", BindingFlags.Static | BindingFlags.NonPublic);
        delegate*<void*> pointer = Module1.ResolveFunctionPointer((delegate*<void*>)method.MetadataToken);
        // The metadata token is passed in the pointer's place and must come back as that method's
        // native entry point.
        Assert.Equal(method.MethodHandle.GetFunctionPointer(), (IntPtr)pointer);
    }

    [Theory]
    [InlineData(uint.MaxValue, uint.MaxValue, true)]
    [InlineData(1u, 0u, true)]
    [InlineData(1u, uint.MaxValue, false)]
    [InlineData(0u, uint.MaxValue, false)]
    [InlineData(2u, uint.MaxValue, true)]
    public void NativeExitRunsUnlessInsideDllMainAttachOrDetach(uint dllmainReason, uint vcclritReason, bool expected)
    {
        // Windows passes 1 to DllMain for process attach and 0 for detach. With no vcclrit reason
        // set (uint.MaxValue), these two block native exit; a set vcclrit reason, or the
        // thread-attach reason 2, allows it.
        Module1.__native_dllmain_reason = dllmainReason;
        Module1.__native_vcclrit_reason = vcclritReason;
        bool result = Module1.CanRunNativeExit();
        // Both reasons return to uint.MaxValue, their initial values, before the assert, so a
        // failing case leaves no state for later tests.
        Module1.__native_dllmain_reason = uint.MaxValue;
        Module1.__native_vcclrit_reason = uint.MaxValue;
        Assert.Equal(expected, result);
    }
}
