using System;
using System.Runtime.InteropServices;

namespace Talvelor.Shell.Native;

// Hand-written COM class factory and activation callback for the notification server; the
// process registers the class itself with CoRegisterClassObject(REGCLS_MULTIPLEUSE).
internal static class ToastActivator
{
    private const int ENoInterface = unchecked((int)0x80004002); // E_NOINTERFACE
    private const int ClassENoAggregation = unchecked((int)0x80040110); // CLASS_E_NOAGGREGATION
    private const uint RegclsMultipleUse = 1;

    private static readonly Guid IidUnknown = new("00000000-0000-0000-C000-000000000046");
    private static readonly Guid IidClassFactory = new("00000001-0000-0000-C000-000000000046");
    /// <summary>
    /// The one interface the callback object answers to besides IUnknown, and the one
    /// CreateInstance hands out.
    /// </summary>
    private static readonly Guid IidCallback = new("53E31837-6600-4A81-9395-75CFFE746F94");

    [DllImport("ole32.dll")]
    private static extern int CoRegisterClassObject(in Guid clsid, IntPtr unknown, uint context,
        uint flags, out uint cookie);

    private static IntPtr factory;
    private static IntPtr callback;
    private static uint cookie;

    // Captured by UnmanagedCallersOnly trampolines, which carry no instance context.
    private static Action<string>? activated;

    /// <summary>
    /// Builds the class factory and the callback object once, and registers the factory for
    /// <paramref name="clsid"/>; returns the registration's HRESULT.
    /// </summary>
    public static unsafe int Register(Guid clsid, Action<string> onActivated)
    {
        activated = onActivated;
        if (factory != IntPtr.Zero) return 0;

        // Each object is one pointer, its vtable; both live for the whole process.
        var factoryTable = (IntPtr*)NativeMemory.Alloc(5, (nuint)sizeof(IntPtr));
        factoryTable[0] = (IntPtr)(delegate* unmanaged<IntPtr, Guid*, IntPtr*, int>)&FactoryQueryInterface;
        factoryTable[1] = (IntPtr)(delegate* unmanaged<IntPtr, uint>)&AddRef;
        factoryTable[2] = (IntPtr)(delegate* unmanaged<IntPtr, uint>)&Release;
        factoryTable[3] = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, Guid*, IntPtr*, int>)&CreateInstance;
        factoryTable[4] = (IntPtr)(delegate* unmanaged<IntPtr, int, int>)&LockServer;
        var callbackTable = (IntPtr*)NativeMemory.Alloc(4, (nuint)sizeof(IntPtr));
        callbackTable[0] = (IntPtr)(delegate* unmanaged<IntPtr, Guid*, IntPtr*, int>)&CallbackQueryInterface;
        callbackTable[1] = (IntPtr)(delegate* unmanaged<IntPtr, uint>)&AddRef;
        callbackTable[2] = (IntPtr)(delegate* unmanaged<IntPtr, uint>)&Release;
        callbackTable[3] = (IntPtr)(delegate* unmanaged<IntPtr, char*, char*, IntPtr, uint, int>)&Activate;

        var factoryObject = (IntPtr*)NativeMemory.Alloc((nuint)sizeof(IntPtr));
        *factoryObject = (IntPtr)factoryTable;
        var callbackObject = (IntPtr*)NativeMemory.Alloc((nuint)sizeof(IntPtr));
        *callbackObject = (IntPtr)callbackTable;
        factory = (IntPtr)factoryObject;
        callback = (IntPtr)callbackObject;

        // CLSCTX_LOCAL_SERVER: Windows starts or reaches this process for a toast click.
        return CoRegisterClassObject(clsid, factory, Com.ClsctxLocalServer, RegclsMultipleUse, out cookie);
    }

    // IUnknown and the object's own interface get the object itself; anything else gets
    // E_NOINTERFACE with a null out pointer.
    private static unsafe int Answer(IntPtr self, Guid* iid, IntPtr* ppv, Guid own)
    {
        // Guid equality compares all 16 bytes by value.
        if (*iid == IidUnknown || *iid == own)
        {
            *ppv = self;
            return 0;
        }

        *ppv = IntPtr.Zero;
        return ENoInterface;
    }

    [UnmanagedCallersOnly]
    private static unsafe int FactoryQueryInterface(IntPtr self, Guid* iid, IntPtr* ppv) =>
        Answer(self, iid, ppv, IidClassFactory);

    [UnmanagedCallersOnly]
    private static unsafe int CallbackQueryInterface(IntPtr self, Guid* iid, IntPtr* ppv) =>
        Answer(self, iid, ppv, IidCallback);

    // Both objects live for the whole process, so reference counts are not tracked.
    [UnmanagedCallersOnly]
    private static uint AddRef(IntPtr self) => 2;

    [UnmanagedCallersOnly]
    private static uint Release(IntPtr self) => 1;

    [UnmanagedCallersOnly]
    private static unsafe int CreateInstance(IntPtr self, IntPtr outer, Guid* iid, IntPtr* ppv)
    {
        if (outer != 0)
        {
            *ppv = IntPtr.Zero;
            return ClassENoAggregation;
        }

        // Every CreateInstance returns the same callback object rather than a new one.
        return Answer(callback, iid, ppv, IidCallback);
    }

    [UnmanagedCallersOnly]
    private static int LockServer(IntPtr self, int lockIt) => 0;

    [UnmanagedCallersOnly]
    private static unsafe int Activate(IntPtr self,
        char* appId,
        char* arguments,
        IntPtr data,
        uint count)
    {
        // An exception must not cross the COM boundary.
        try
        {
            // Only the argument string is forwarded; the app id and the data entries are ignored.
            // A null pointer becomes an empty string.
            activated?.Invoke(new(arguments));
        }
        catch (Exception)
        {
        }

        // S_OK is returned even when the handler threw.
        return 0; // S_OK
    }
}
