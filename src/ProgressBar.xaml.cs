/*
 * Progress window whose setters move title, bar value, label text and closing onto the window's UI
 * thread, so worker threads can drive it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DigitalTools
{
    /// <summary>
    /// progressbar.xaml 的交互逻辑
    /// </summary>
    public partial class ProgressBar : Window
    {
        public ProgressBar()
        {
            InitializeComponent();
        }
        public void SetTitle(string Titlestring)
        {
            // Invoke runs the update synchronously on the UI thread; setting Title directly from
            // another thread would throw.
            this.Dispatcher.Invoke(new Action(delegate
            {
                this.Title = Titlestring;
            }));
        }
        public void SetProgressBarValue(int ProgressValue)
        {
            this.progressBar.Dispatcher.Invoke(new Action(delegate
            {
                this.progressBar.Value = ProgressValue;
            }));
        }
        public void SetProgressBarInfo(string Info)
        {
            this.Progress_Label.Dispatcher.Invoke(new Action(delegate
            {
                this.Progress_Label.Content = Info;
            }));
        }
        public void ProgressBarClose()
        {
            this.Dispatcher.Invoke(new Action(delegate
            {
                // The caller waits until Close has run on the UI thread.
                this.Close();
            }));
        }
    }
}
