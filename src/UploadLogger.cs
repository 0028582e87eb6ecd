/*
 * Shows the uploader's error, warning and info messages in a status label, each replacing the
 * previous one. Debug and trace messages are dropped, and the exception passed to Error is not
 * shown.
 */
using ArduinoUploader;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ProMicroSimhubStandardLedDriverUtility
{
    internal class UploadLogger : IArduinoUploaderLogger
    {
        public Label label;

        public UploadLogger(Label label)
        {
            this.label = label;
        }

        public void Error(string message, Exception exception)
        {
            // Calls arrive from the upload's worker thread, so the label is changed through the UI
            // dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                label.Content = message;
            });
        }

        public void Warn(string message)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                label.Content = message;
            });
        }

        public void Info(string message)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                label.Content = message;
            });
        }

        public void Debug(string message)
        {
        }

        public void Trace(string message)
        {
        }
    }
}
