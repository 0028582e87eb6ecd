/*
 * Drives a serial-attached LED controller from a WPF window. Each button opens the selected port
 * through WithSerialPort and sends a command of six 0xFF bytes followed by an ASCII word. It then
 * reads a newline-terminated reply or streams colour data. Upload first sends the unlock command
 * and lets the port close, then hands the port to the sketch uploader on a worker thread. The
 * uploader's loggers write back to the status label and progress bar. The port is opened and
 * closed within each action and is not kept between clicks.
 */
using ArduinoUploader;
using ArduinoUploader.Hardware;
using Microsoft.Win32;
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ProMicroSimhubStandardLedDriverUtility
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        internal MainModel Model { get; }

        public MainWindow()
        {
            InitializeComponent();
            this.Model = new MainModel();
            // The port list is loaded before DataContext is set, so the first binding already sees
            // it.
            RefreshSerialPorts();
            DataContext = this.Model;
        }

        private void RefreshSerialPorts()
        {
            this.Model.SerialPorts = SerialPort.GetPortNames();
            // Re-running the change handler rebuilds the description text, because the selected
            // port may have gone or changed since the last refresh.
            this.Model.OnSelectedSerialPortChanged();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if(Model.SelectedSerialPort != null)
            {
                WithSerialPort(Model.SelectedSerialPort, (port) => {

                    // The half-second pause and ReadExisting discard any input already buffered,
                    // so ReadLine sees only the reply to this command.
                    Thread.Sleep(500);
                    port.ReadExisting();

                    port.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, (byte)'u', (byte)'n', (byte)'l', (byte)'o', (byte)'c', 0x02 }, 0, 12);
                    try
                    {
                        // ReadLine waits for a newline or the 500 ms read timeout, and a timeout
                        // throws into the catch below. ReadLine strips only the newline, so the
                        // carriage return stays in the reply. That is why the text is compared
                        // with "Upload unlocked\r".
                        var responseText = port.ReadLine();

                        port?.Close();

                        if (responseText == "Upload unlocked\r")
                        {
                            MessageBox.Show("Upload successfully unlocked");
                            return true;
                        }
                        else
                        {
                            MessageBox.Show("Could not unlock upload");
                            return false;
                        }
                    }
                    catch
                    {
                        MessageBox.Show("Could not unlock upload");
                        return false;
                    }
                });
            }
        }

        private void refreshPortList(object sender, RoutedEventArgs e)
        {
            RefreshSerialPorts();
        }

        /// <summary>
        /// Opens the named port, enables DTR and RTS, sets a 500 ms read timeout, and runs action
        /// on it. If opening fails, it shows a message and returns true. If action throws, it shows
        /// a generic message and returns false. Otherwise it returns action's result. The finally
        /// block closes the port on every path once it has opened, so no port stays open after
        /// return.
        /// </summary>
        private bool WithSerialPort(string portName, Func<System.IO.Ports.SerialPort, bool> action)
        {
            System.IO.Ports.SerialPort port = null;
            try
            {
                port = new System.IO.Ports.SerialPort(portName);
                port.Open();
                port.DtrEnable = true;
                port.RtsEnable = true;
                port.ReadTimeout = 500;
            }
            catch
            {
                port?.Close();
                MessageBox.Show("Could not open serial port, please close any application using it and retry");
                return true;
            }

            try
            {
                return action(port);
            }
            catch
            {
                port?.Close();
                MessageBox.Show("Something went wrong.");
                return false;
            }
            finally
            {
                port?.Close();
            }
        }

        private void ButtonLedCount_Click(object sender, RoutedEventArgs e)
        {
            if (Model.SelectedSerialPort != null)
            {
                WithSerialPort(Model.SelectedSerialPort, (port) => {

                    port.ReadExisting();

                    // Uses the same LED-count query as SetColor, and the raw reply line is shown
                    // as received.
                    port.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, (byte)'l', (byte)'e', (byte)'d', (byte)'s', (byte)'c' }, 0, 11);
                    try
                    {
                        var responseText = port.ReadLine();

                        port?.Close();

                        MessageBox.Show("Response : " + responseText);
                        return true;
                    }
                    catch
                    {
                        port?.Close();
                        MessageBox.Show("Could not get led count");
                        return false;
                    }
                });
            }
        }

        private void ButtonRedCount_Click(object sender, RoutedEventArgs e)
        {
            SetColor(0xFF, 0x00, 0x00);
        }

        /// <summary>
        /// Asks the board for its LED count, then sends the 'sleds' command, one r, g, b triple per
        /// LED and a three-byte trailer. With a count of 3, the writes are 11 bytes, 11 bytes,
        /// three 3-byte triples and the 3-byte trailer. Trim removes the carriage return left by
        /// ReadLine. A non-integer reply or a read timeout throws out of the lambda, and
        /// WithSerialPort reports it.
        /// </summary>
        private void SetColor(byte r, byte g, byte b)
        {
            if (Model.SelectedSerialPort != null)
            {
                WithSerialPort(Model.SelectedSerialPort, (port) => {

                    port.ReadExisting();

                    port.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, (byte)'l', (byte)'e', (byte)'d', (byte)'s', (byte)'c' }, 0, 11);
                    var countString = port.ReadLine();
                    var count = int.Parse(countString.Trim());

                    port.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, (byte)'s', (byte)'l', (byte)'e', (byte)'d', (byte)'s' }, 0, 11);
                    for (var i = 0; i < count; i++)
                    {
                        port.Write(new byte[] { r, g, b }, 0, 3);
                    }
                    port.Write(new byte[] { 0xFF, 0xFE, 0xFD }, 0, 3);
                    return true;
                });
            }
        }

        private void ButtonClear_Click(object sender, RoutedEventArgs e)
        {
            // Runs the same sequence as SetColor, with every triple set to 0, 0, 0.
            WithSerialPort(Model.SelectedSerialPort, (port) => {

                port.ReadExisting();

                port.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, (byte)'l', (byte)'e', (byte)'d', (byte)'s', (byte)'c' }, 0, 11);
                var countString = port.ReadLine();
                var count = int.Parse(countString.Trim());

                port.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, (byte)'s', (byte)'l', (byte)'e', (byte)'d', (byte)'s' }, 0, 11);
                for (var i = 0; i < count; i++)
                {
                    port.Write(new byte[] {0, 0, 0}, 0, 3);
                }
                port.Write(new byte[] { 0xFF, 0xFE, 0xFD }, 0, 3);
                return true;
            });
        }

        private async void Upload_Click(object sender, RoutedEventArgs e)
        {
            // The unlock command is written without waiting for a reply. WithSerialPort closes the
            // port on return, which frees it for the uploader to open.
            WithSerialPort(Model.SelectedSerialPort, (port) => {

                port.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, (byte)'u', (byte)'n', (byte)'l', (byte)'o', (byte)'c', 0x02 }, 0, 12);

                return true;
            });

            var logger = new UploadLogger(this.statusLabel);
            var pbLogger = new UploadProgressLogger(uploadPB);

            var uploader = new ArduinoSketchUploader(new ArduinoSketchUploaderOptions
            {
                FileName = Model.FirmwareFilePath,
                PortName = Model.SelectedSerialPort,
                ArduinoModel = ArduinoModel.Leonardo
            }, logger, pbLogger);

            // The upload runs on a thread-pool thread so the window stays responsive. Its status
            // and progress reach the UI through the loggers' Dispatcher.Invoke calls, and any
            // failure is shown as the exception text.
            await Task.Run(() =>
            {
                try
                {
                    uploader.UploadSketch();
                    MessageBox.Show("Upload successful");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            });
        }

        private void PickFile_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog();
            ofd.Filter = "Firmware files (*.hex)|*.hex";
            // ShowDialog returns a nullable bool, so only an explicit true updates the path.
            // Setting the path also refreshes FirmwareFileName through the weaver.
            if (ofd.ShowDialog() == true)
                Model.FirmwareFilePath = ofd.FileName;
        }

        private void ButtonFWVersion_Click(object sender, RoutedEventArgs e)
        {
            if (Model.SelectedSerialPort != null)
            {
                WithSerialPort(Model.SelectedSerialPort, (port) => {

                    port.ReadExisting();

                    // Sends the 'proto' query and shows the single reply line as received.
                    port.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, (byte)'p', (byte)'r', (byte)'o', (byte)'t', (byte)'o'  }, 0, 11);
                    try
                    {
                        var responseText = port.ReadLine();

                        port?.Close();

                        MessageBox.Show("Response : " + responseText);
                        return true;
                    }
                    catch
                    {
                        port?.Close();
                        MessageBox.Show("Could not get version");
                        return false;
                    }
                });
            }
        }
        /// <summary>
        /// Each colour button passes one fixed triple to SetColor; this one sets every LED to full
        /// green.
        /// </summary>
        private void ButtonGreenCount_Click(object sender, RoutedEventArgs e)
        {
            SetColor(0x00, 0xFF, 0x00);
        }
        private void ButtonBlueCount_Click(object sender, RoutedEventArgs e)
        {
            SetColor(0x00, 0x00, 0xFF);
        }
        private void ButtonWhiteCount_Click(object sender, RoutedEventArgs e)
        {
            SetColor(0xFF, 0xFF, 0xFF);
        }
    }
}
