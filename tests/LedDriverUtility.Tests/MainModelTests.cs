/*
 * Sets MainModel's bound inputs and reads its derived outputs: choosing a serial port should yield
 * a description text, and setting a firmware path should yield its file name and raise
 * PropertyChanged for FirmwareFileName.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using ProMicroSimhubStandardLedDriverUtility;
using Xunit;

namespace LedDriverUtility.Tests
{
    /// <summary>
    /// Drives MainModel through its properties, as the window's bindings do, so the calls that
    /// PropertyChanged.Fody weaves in are what runs.
    /// </summary>
    public class MainModelTests
    {
        [Fact]
        public void SelectingAPortWithoutWmiEntryDescribesItByNameAndClearingItBlanksTheText()
        {
            var model = new MainModel();

            model.SelectedSerialPort = "COM5";
            Assert.Null(model.SelectedSerialPortDescription);
            Assert.Equal("COM5 : VID N/A, PID N/A", model.SelectedSerialPortDescriptionText);

            model.SelectedSerialPort = null;
            // After the port is cleared, the expected text is a single space, not null or an empty
            // string.
            Assert.Equal(" ", model.SelectedSerialPortDescriptionText);
        }

        [Fact]
        public void PickingAFirmwareFileRaisesAndShowsItsName()
        {
            var model = new MainModel();
            var changed = new List<string>();
            ((INotifyPropertyChanged)model).PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            // Path.Combine builds the path with the platform's own separator, so the file name is
            // extracted from the native form.
            var path = Path.Combine("firmware", "leds.hex");
            model.FirmwareFilePath = path;
            Assert.Contains("FirmwareFileName", changed);
            Assert.Equal("leds.hex", model.FirmwareFileName);

            model.FirmwareFilePath = null;
            Assert.Null(model.FirmwareFileName);
        }
    }
}
