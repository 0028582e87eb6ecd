/*
 * Forwards upload progress to a progress bar on the UI thread and multiplies the reported value by
 * 100, so 0.42 shows as 42.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ProMicroSimhubStandardLedDriverUtility
{
    class UploadProgressLogger : IProgress<double>
    {
        public ProgressBar progressBar;

        public UploadProgressLogger(ProgressBar progressBar)
        {
            this.progressBar = progressBar;
        }

        public void Report(double value)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                progressBar.Value = value * 100;
            });
        }
    }
}
