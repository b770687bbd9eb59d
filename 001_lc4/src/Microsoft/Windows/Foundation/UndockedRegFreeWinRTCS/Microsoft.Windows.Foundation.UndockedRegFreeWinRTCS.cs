/*
 * Binds the Windows App Runtime DLL's load-check export through P/Invoke, so managed code can call
 * it and get its int result back as returned.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using global::System.Runtime.InteropServices;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Numerics;
    using global::System.Threading;
    using global::Windows.Foundation;
    using global::Windows.Foundation.Collections;
    using global::WinRT;
    using global::WinRT.Interop;

    static class NativeMethods
    {
        const string __DllName = "Microsoft.WindowsAppRuntime.dll";
        /// <summary>
        /// ExactSpelling stops the runtime from searching for A or W suffixed names. With
        /// PreserveSig left at its default, a failure code comes back as the return value instead
        /// of being thrown.
        /// </summary>
        [DllImport(__DllName, EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", CallingConvention = CallingConvention.Winapi, ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
