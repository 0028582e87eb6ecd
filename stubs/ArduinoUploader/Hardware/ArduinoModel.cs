// Stand-in for the board list of the ArduinoUploader library, which no package registry serves;
// only the model that MainWindow uploads to is here.
namespace ArduinoUploader.Hardware
{
    /// <summary>
    /// The boards that ArduinoSketchUploader can flash.
    /// </summary>
    public enum ArduinoModel
    {
        /// <summary>
        /// ATmega32U4 with a USB serial bootloader that speaks AVR109.
        /// </summary>
        Leonardo
    }
}
