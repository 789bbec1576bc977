/*
 * Enumerates PCI devices through PLXWrapper and exercises each one. The import resolver is
 * registered first, so the wrapper's PlxApi DLL name loads libPlxApi.so. Then each index that Find
 * accepts is opened, its BAR 0 is read and mapped, and the device is closed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Intel.GALDETRO.Wrappers.PLXSdkWrapper;

// The host's part: the PlxApi DLL that PLXWrapper declares is libPlxApi.so beside this program.
NativeLibrary.SetDllImportResolver(typeof(PLXWrapper).Assembly, (name, assembly, path) =>
    name == PLXWrapper.DLL_PATH64 || name == PLXWrapper.DLL_PATH32
        ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libPlxApi.so"))
        : IntPtr.Zero);

var plx = new PLXWrapper(new stlibs.stlibs());
var key = new PLXWrapper.PLX_DEVICE_KEY();
// Indices count up from 0 until Find returns false, and key is refilled by each call.
for (byte n = 0; plx.PlxPciDeviceFind(ref key, n); n++)
{
    Console.WriteLine($"find {n}: {key.bus:x2}:{key.slot:x2}.{key.function:x} {key.VendorId:x4}:{key.DeviceId:x4}");

    var device = new PLXWrapper.PLX_DEVICE_OBJECT();
    Console.WriteLine($"  open: {plx.PlxPciDeviceOpen(ref device, key.bus, key.slot, key.function)}");

    byte[] bytes = null;
    bool read = plx.PlxPciPciBarSpaceRead(device, ref bytes, 0, 0, 16, ACCESS_TYPE.BitSize8, false);
    Console.WriteLine($"  read BAR0: {read} {(read ? BitConverter.ToString(bytes) : "")}");

    ulong address = 0;
    bool mapped = plx.PlxPciPciBarMap(device, ref address, 0);
    var head = new byte[4];
    // Bytes are copied from the mapped address only when the map call succeeded.
    if (mapped)
        Marshal.Copy((IntPtr)(long)address, head, 0, head.Length);
    Console.WriteLine($"  map BAR0: {mapped} 0x{address:x8} {(mapped ? BitConverter.ToString(head) : "")}");

    Console.WriteLine($"  close: {plx.PlxPciDeviceClose(device)}");
}
