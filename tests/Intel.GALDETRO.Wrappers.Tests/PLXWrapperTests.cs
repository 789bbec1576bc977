/*
 * Tests PLXWrapper against a sample bus of two devices, on buses 1 and 2, whose BAR 0 contents sit
 * in resource0 files. The static constructor routes the PlxApi DLL name to libPlxApi.so before any
 * wrapper call. Tests open devices through Open and compare results with expected key values or
 * with the resource0 bytes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Intel.GALDETRO.Wrappers.PLXSdkWrapper;
using Xunit;

namespace Intel.GALDETRO.Wrappers.Tests
{
    // Runs PLXWrapper on the PlxApi stand-in's sample bus, stubs/PlxApi/devices.
    public class PLXWrapperTests
    {
        /// <summary>
        /// Climbs five directories up from the build output, and device folders under it are named
        /// by PCI address, such as 0000:01:00.0.
        /// </summary>
        static readonly string Bus = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "PlxApi", "devices");

        static PLXWrapperTests()
        {
            // A resolver can be set only once per assembly, so it lives in the static constructor,
            // which runs once before the first test instance.
            NativeLibrary.SetDllImportResolver(typeof(PLXWrapper).Assembly, (name, assembly, path) =>
                name == PLXWrapper.DLL_PATH64 || name == PLXWrapper.DLL_PATH32
                    ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libPlxApi.so"))
                    : IntPtr.Zero);
        }

        readonly PLXWrapper plx = new PLXWrapper(new stlibs.stlibs());

        PLXWrapper.PLX_DEVICE_OBJECT Open(byte bus)
        {
            var device = new PLXWrapper.PLX_DEVICE_OBJECT();
            // Always opens slot 0, function 0 of the given bus, and a failed open fails the
            // calling test here.
            Assert.True(plx.PlxPciDeviceOpen(ref device, bus, 0, 0));
            return device;
        }

        [Fact]
        public void FindReturnsEachDeviceInBusOrderThenFalse()
        {
            var key = new PLXWrapper.PLX_DEVICE_KEY();
            Assert.True(plx.PlxPciDeviceFind(ref key, 0));
            Assert.Equal((1, 0, 0, 0x10b5, 0x8732, 0x10b5, 0x8732, 0xca, 0),
                (key.bus, key.slot, key.function, key.VendorId, key.DeviceId, key.SubVendorId, key.SubDeviceId, key.Revision, key.DeviceNumber));

            Assert.True(plx.PlxPciDeviceFind(ref key, 1));
            Assert.Equal((2, 0, 0, 0x10b5, 0x9056, 0x8086, 0x0001, 0xab, 1),
                (key.bus, key.slot, key.function, key.VendorId, key.DeviceId, key.SubVendorId, key.SubDeviceId, key.Revision, key.DeviceNumber));

            // Index 2 is past both devices, and the key.bus check shows the failed call left the
            // bus from index 1 in place.
            Assert.False(plx.PlxPciDeviceFind(ref key, 2));
            Assert.Equal(2, key.bus);
        }

        [Fact]
        public void OpenFillsTheKeyOfThatDeviceAndFailsForAnAbsentOne()
        {
            var device = Open(2);
            Assert.Equal((2, 0, 0, 0x10b5, 0x9056), (device.key.bus, device.key.slot, device.key.function, device.key.VendorId, device.key.DeviceId));

            var absent = new PLXWrapper.PLX_DEVICE_OBJECT();
            Assert.False(plx.PlxPciDeviceOpen(ref absent, 2, 0, 1));
            Assert.Null(absent.PciBar);
        }

        [Fact]
        public void BarSpaceReadCopiesTheBarBytesAndFailsPastItsEnd()
        {
            var device = Open(1);
            var resource0 = File.ReadAllBytes(Path.Combine(Bus, "0000:01:00.0", "resource0"));

            byte[] buffer = null;
            Assert.True(plx.PlxPciPciBarSpaceRead(device, ref buffer, 0, 20, 8, ACCESS_TYPE.BitSize8, false));
            Assert.Equal(resource0[20..28], buffer);

            // Offset length-4 plus 8 bytes runs 4 bytes past the end, so the read fails and buffer
            // keeps the earlier 8 bytes.
            Assert.False(plx.PlxPciPciBarSpaceRead(device, ref buffer, 0, (uint)resource0.Length - 4, 8, ACCESS_TYPE.BitSize8, false));
            Assert.Equal(resource0[20..28], buffer);
        }

        [Fact]
        public void BarMapHandsBackAnAddressOfTheBarBytesAndFailsForAnUnusedBar()
        {
            var device = Open(2);
            var resource0 = File.ReadAllBytes(Path.Combine(Bus, "0000:02:00.0", "resource0"));

            ulong address = 0;
            Assert.True(plx.PlxPciPciBarMap(device, ref address, 0));
            Assert.NotEqual(0ul, address);
            var mapped = new byte[resource0.Length];
            // Copying resource0.Length bytes shows that the mapping covers the whole file.
            Marshal.Copy((IntPtr)(long)address, mapped, 0, mapped.Length);
            Assert.Equal(resource0, mapped);

            Assert.False(plx.PlxPciPciBarMap(device, ref address, 1));
        }

        [Fact]
        public void CloseSucceedsForAnOpenedDeviceOnly()
        {
            Assert.True(plx.PlxPciDeviceClose(Open(1)));
            // A default object that was never opened is rejected.
            Assert.False(plx.PlxPciDeviceClose(new PLXWrapper.PLX_DEVICE_OBJECT()));
        }
    }
}
