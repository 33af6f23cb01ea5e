using System;
using System.Windows;
using System.Windows.Input;
using Timer = System.Timers.Timer;
using System.Windows.Controls;
using HDAppLauncherUAC;

namespace AlmeVio
{
    /// <summary>
    /// Interaction logic for HostOfflineStateMessageBox.xaml
    /// </summary>
    public partial class HostOfflineStateMessageBox : Window
    {
        Timer aTimer;
        MainWindow objmainWindow = null;
      

        public HostOfflineStateMessageBox(MainWindow obj)
        {     
            InitializeComponent();
            objmainWindow = obj;
            try
            {
                // Hiding the launcher window may fail if Am is unusable; that failure is swallowed
                // so the pop-up still shows.
                objmainWindow.Am.Hide();
            }
            catch (Exception)
            {

            }
            // Owner is set after Hide, so the pop-up stays tied to the launcher window even while
            // it is hidden.
            Owner = objmainWindow.Am;
            // Create a timer with a twenty second interval.
            aTimer = new System.Timers.Timer();
            // Hook up the Elapsed event for the timer. 
            aTimer.Elapsed += OnHostOfflineMsgBoxTimedEvent;
            aTimer.Interval = 20000;
            aTimer.Enabled = true;

        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the window work is
        /// marshalled onto the UI dispatcher.
        /// </summary>
        private void OnHostOfflineMsgBoxTimedEvent(Object source,
                                     System.Timers.ElapsedEventArgs e)
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // The timeout closes the launcher window too, not only this pop-up.
                        objmainWindow.Am.Close();
                    }
                    catch (Exception)
                    {

                    }
                    // The timer is closed before the window so it raises no further events.
                    aTimer.Close();
                    this.Close();
                });
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception  @ OnHostOfflineMsgBoxTimedEvent" + ex.ToString());
            }
        }

        /// <summary>
        /// Closing by request leaves the launcher window hidden and the timer running; only the
        /// timeout closes Am.
        /// </summary>
        private void jalveraMsgCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void TextBlock_MouseEnter(object sender, MouseEventArgs e)
        {
            // A wait cursor is left untouched so hovering does not hide a busy state.
            if (this.Cursor != Cursors.Wait)
                Mouse.OverrideCursor = Cursors.Hand;

        }

        private void TextBlock_MouseLeave(object sender, MouseEventArgs e)
        {
            if (this.Cursor != Cursors.Wait)
                Mouse.OverrideCursor = Cursors.Arrow;
        }
    }
}
