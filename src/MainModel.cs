/*
 * Holds the window's bindable state: the chosen firmware file, the port names, and the selected
 * port with its looked-up description. The PropertyChanged weaver adds change notification. By its
 * naming convention, the weaver calls OnSelectedSerialPortChanged whenever SelectedSerialPort is
 * set.
 */
using PropertyChanged;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;

namespace ProMicroSimhubStandardLedDriverUtility
{
    [AddINotifyPropertyChangedInterface]
    class MainModel
    {

        public string FirmwareFilePath { get; set; }

        public string FirmwareFileName => FirmwareFilePath != null ? Path.GetFileName(FirmwareFilePath) : null;

        public string[] SerialPorts { get; internal set; }

        public string SelectedSerialPort { get; set; }

        public SerialPortDescription SelectedSerialPortDescription { get; set; }

        public string SelectedSerialPortDescriptionText { get; set; } = " ";

        /// <summary>
        /// Builds the label from the port lookup. For example, a port described as "USB Serial
        /// Device" with VID 2341 and PID 8036 shows "USB Serial Device : VID 2341, PID 8036". A
        /// port the lookup doesn't know shows, for example, "COM3 : VID N/A, PID N/A".
        /// </summary>
        public void OnSelectedSerialPortChanged()
        {
            if (SelectedSerialPort == null)
            {
                this.SelectedSerialPortDescription = null;
                this.SelectedSerialPortDescriptionText = " ";
            }
            else
            {
                this.SelectedSerialPortDescription = SerialPortDescriptionHelper.GetSerialPort(SelectedSerialPort);
                this.SelectedSerialPortDescriptionText = (SelectedSerialPortDescription?.Description ?? SelectedSerialPort) + " : VID "+ (SelectedSerialPortDescription?.VID ?? "N/A") + ", PID " + (SelectedSerialPortDescription?.PID ?? "N/A");
            }
        }
    }
}
