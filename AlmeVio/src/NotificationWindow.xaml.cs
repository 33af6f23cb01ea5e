using System;
using System.Windows;
using System.Windows.Input;
using Timer = System.Timers.Timer;
using HDAppLauncherUAC;


namespace AlmeVio
{
    /// <summary>
    /// Interaction logic for NotificationWindow.xaml
    /// </summary>
    public partial class NotificationWindow : Window
    {
        Timer aTimer;
        MainWindow objmainWindow = null;
      

        public NotificationWindow(MainWindow obj)
        {     
            InitializeComponent();
            objmainWindow = obj;
            try
            {
                objmainWindow.Am.Hide();
            }
            catch (Exception)
            {

            }
            // Owner is set after Hide, so the notice stays tied to the launcher window even while
            // it is hidden.
            Owner = objmainWindow.Am;
            // Create a timer with a twenty second interval.
            aTimer = new System.Timers.Timer();
            // Hook up the Elapsed event for the timer. 
            aTimer.Elapsed += OnNotificationTimedEvent;
            aTimer.Interval = 20000;
            aTimer.Enabled = true;

        }

        /// <summary>
        /// Elapsed fires on a thread-pool thread; closing windows must run on the UI dispatcher.
        /// </summary>
        private void OnNotificationTimedEvent(Object source,
                                     System.Timers.ElapsedEventArgs e)
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        objmainWindow.Am.Close();
                    }
                    catch (Exception)
                    {

                    }
                    // The timer is closed first so no later tick tries to close an already closed
                    // window.
                    aTimer.Close();
                    this.Close();
                });
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception  @ OnNotificationTimedEvent" + ex.ToString());
            }
        }

        /// <summary>
        /// Like the timeout, the close image closes the launcher window and stops the timer.
        /// </summary>
        private void PopupClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                objmainWindow.Am.Close();
            }
            catch (Exception)
            {

            }

            aTimer.Close();
            this.Close();
        }
    }
}
