// Stand-in for the sketch uploader of the ArduinoUploader library, which no package registry
// serves. It flashes the one model that MainWindow uses, the Leonardo (ATmega32U4 with its USB
// serial bootloader, which speaks AVR109), and has only the members that MainWindow calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace ArduinoUploader
{
    public class ArduinoSketchUploader
    {
        private const int PageSize = 128;
        private const int BootloaderWaitMilliseconds = 4000;

        private readonly ArduinoSketchUploaderOptions options;
        private readonly IArduinoUploaderLogger logger;
        private readonly IProgress<double> progress;

        public ArduinoSketchUploader(ArduinoSketchUploaderOptions options, IArduinoUploaderLogger logger, IProgress<double> progress)
        {
            this.options = options;
            this.logger = logger;
            this.progress = progress;
        }

        /// <summary>
        /// Reads the HEX file, resets the board into its bootloader and writes the image page by
        /// page, reporting progress from 0 to 1. Blocks until done and throws on any failure.
        /// </summary>
        public void UploadSketch()
        {
            this.logger.Info("Reading " + this.options.FileName);
            var image = ReadHexFile(this.options.FileName);

            this.logger.Info("Resetting the board into its bootloader");
            var bootloaderPortName = ResetIntoBootloader(this.options.PortName);

            this.logger.Info("Writing " + image.Length + " bytes on " + bootloaderPortName);
            using (var port = new SerialPort(bootloaderPortName, 57600))
            {
                port.ReadTimeout = 1000;
                port.WriteTimeout = 1000;
                port.Open();

                Send(port, (byte)'P');
                var pages = image.Length / PageSize;
                this.progress.Report(0);
                for (var page = 0; page < pages; page++)
                {
                    var wordAddress = page * PageSize / 2;
                    Send(port, (byte)'A', (byte)(wordAddress >> 8), (byte)wordAddress);

                    var block = new byte[4 + PageSize];
                    block[0] = (byte)'B';
                    block[1] = PageSize >> 8;
                    block[2] = PageSize & 0xFF;
                    block[3] = (byte)'F';
                    Array.Copy(image, page * PageSize, block, 4, PageSize);
                    Send(port, block);

                    this.progress.Report((double)(page + 1) / pages);
                }
                Send(port, (byte)'L');
                Send(port, (byte)'E');
            }
            this.logger.Info("Upload done");
        }

        /// <summary>
        /// Builds the flash image from the data records up to the end record. Gaps and the last
        /// short page are filled with 0xFF, so the length is a whole number of pages.
        /// </summary>
        private static byte[] ReadHexFile(string fileName)
        {
            var image = new List<byte>();
            var lines = File.ReadAllLines(fileName);
            for (var i = 0; i < lines.Length; i++)
            {
                var record = ParseRecord(lines[i].Trim());
                if (record == null || record.Sum(b => b) % 256 != 0)
                {
                    throw new InvalidDataException("Line " + (i + 1) + " of " + fileName + " is not a valid Intel HEX record: " + lines[i]);
                }

                var type = record[3];
                if (type == 0x01)
                {
                    while (image.Count % PageSize != 0)
                    {
                        image.Add(0xFF);
                    }
                    return image.ToArray();
                }
                if (type == 0x00)
                {
                    var address = (record[1] << 8) | record[2];
                    var count = record[0];
                    while (image.Count < address + count)
                    {
                        image.Add(0xFF);
                    }
                    for (var j = 0; j < count; j++)
                    {
                        image[address + j] = record[4 + j];
                    }
                }
            }
            throw new InvalidDataException(fileName + " has no end record");
        }

        /// <summary>
        /// Returns the bytes of a ":"-prefixed record (count, address, type, data, checksum), or
        /// null when the line is not hex or its length does not match its byte count.
        /// </summary>
        private static byte[] ParseRecord(string line)
        {
            if (!line.StartsWith(":") || line.Length < 11 || line.Length % 2 == 0)
            {
                return null;
            }
            var bytes = new byte[(line.Length - 1) / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(line.Substring(1 + i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    return null;
                }
            }
            return bytes.Length == bytes[0] + 5 ? bytes : null;
        }

        /// <summary>
        /// Opening and closing the sketch's port at 1200 baud makes the board restart into its
        /// bootloader, which usually shows up as a new port. When none appears in time, the
        /// bootloader is taken to answer on the same name.
        /// </summary>
        private static string ResetIntoBootloader(string portName)
        {
            var before = SerialPort.GetPortNames();
            using (var port = new SerialPort(portName, 1200))
            {
                port.Open();
                port.Close();
            }

            for (var waited = 0; waited < BootloaderWaitMilliseconds; waited += 250)
            {
                Thread.Sleep(250);
                var added = SerialPort.GetPortNames().Except(before).FirstOrDefault();
                if (added != null)
                {
                    return added;
                }
            }
            return portName;
        }

        /// <summary>
        /// Writes one command and checks that the bootloader acknowledges it with a carriage
        /// return; no answer within the read time-out throws TimeoutException.
        /// </summary>
        private static void Send(SerialPort port, params byte[] command)
        {
            port.Write(command, 0, command.Length);
            var answer = port.ReadByte();
            if (answer != 13)
            {
                throw new IOException("The bootloader answered " + answer + " to command '" + (char)command[0] + "'");
            }
        }
    }
}
