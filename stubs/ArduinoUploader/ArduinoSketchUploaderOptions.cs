// Stand-in for the upload options of the ArduinoUploader library, which no package registry
// serves; only the members that MainWindow sets are here.
using ArduinoUploader.Hardware;

namespace ArduinoUploader
{
    public class ArduinoSketchUploaderOptions
    {
        /// <summary>
        /// Path of the Intel HEX file to write.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Name of the serial port that the board's sketch answers on, e.g. "COM5".
        /// </summary>
        public string PortName { get; set; }

        public ArduinoModel ArduinoModel { get; set; }
    }
}
