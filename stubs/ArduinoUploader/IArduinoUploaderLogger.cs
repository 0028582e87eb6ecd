// Stand-in for the logger interface of the ArduinoUploader library, which no package registry
// serves; only the members that UploadLogger implements are here.
using System;

namespace ArduinoUploader
{
    /// <summary>
    /// Receives the uploader's messages; ArduinoSketchUploader tells its steps through Info.
    /// </summary>
    public interface IArduinoUploaderLogger
    {
        void Error(string message, Exception exception);

        void Warn(string message);

        void Info(string message);

        void Debug(string message);

        void Trace(string message);
    }
}
