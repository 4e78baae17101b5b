/*
 * Checks that the list interlock marks only one button on at a time, and that an unknown name
 * leaves the current selection unchanged. Folders.Use runs first so that the platform's files go
 * to the test folder.
 */
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.MibeTec.Platform;
using Xunit;

namespace Tests
{
    public class InterlockTests
    {
        [Fact]
        public void SelectsOneButtonAtATimeAndKeepsItOnAnUnknownName()
        {
            Folders.Use();
            using var platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
            var device = new SOLNOTECListButtonsDevice { Name = "Modes" };
            device.Buttons.AddRange(new[] { "Eco", "Normal", "Boost" });
            var list = new CPLLCSDKDeviceListInterlock(platform, device, "Mode", 3);
            // Before any selection, Current is empty.
            Assert.Equal("", list.Current);
            list.setMode("Normal");
            list.setMode("Boost");
            Assert.Equal("Boost", list.Current);
            Assert.Equal(new[] { false, false, true }, new[] { list.List.isOn(0), list.List.isOn(1), list.List.isOn(2) });
            // "Turbo" is not one of the buttons, so "Boost" stays current and its button stays on.
            list.setMode("Turbo");
            Assert.Equal("Boost", list.Current);
            Assert.True(list.List.isOn(2));
        }
    }
}
