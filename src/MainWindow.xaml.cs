using System;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;

namespace SmartwallLauncher
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        private DateTime _StartupTime = DateTime.Now;

        public MainWindow()
        {
            InitializeComponent();
        }


        public void AddLineToLog(string informationText)
        {
            // Every line is prefixed with CRLF, so the log starts with an empty line and
            // ChangeLastLine can find the last line by its separator.
            InformationLog.Text += "\r\n" + informationText;
        }

        public void ChangeLastLine(string informationText)
        {
            int index = InformationLog.Text.LastIndexOf("\r\n");
            // With no separator present, the whole text is cleared before the new line is added.
            InformationLog.Text = index != -1 ? InformationLog.Text.Substring(0, index) : string.Empty;
            AddLineToLog(informationText);
        }

        /// <summary>
        /// Sets the progression of the progression bar.
        /// When the progress >= the progbar's maximum value the label will 
        /// be made invisible.
        /// </summary>
        /// <param name="progress"></param>
        public void SetProgressBarProgress(int progress)
        {
            ProgressBar.Value = progress;

            TimeSpan timePast = (DateTime.Now - _StartupTime);
            // This shows elapsed time, not remaining time. Hours drops whole days, and each part
            // is padded, so 1:05:09 renders as 01:05:09.
            EstimatedTimeRemaining2.Text = _formatTimeLabel(timePast.Hours) + ":" + _formatTimeLabel(timePast.Minutes) + ":" + _formatTimeLabel(timePast.Seconds);

            if (progress >= ProgressBar.Maximum)
            {
                EstimatedTimeStaticLabel.Visibility = Visibility.Hidden;
                EstimatedTimeRemaining.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Sets the boundries of the progress bar.
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        public void SetProgressBarBoundries(int min, int max)
        {
            ProgressBar.Minimum = min;
            ProgressBar.Maximum = max;
        }


        private string _formatTimeLabel(int val)
        {
            string result = "";
            // Only single digits are padded, so 7 gives 07 and 12 stays 12.
            if (val.ToString().Length < 2)
                result += "0";

            result += val.ToString();

            return result;
        }

       
    }
}
