/*
 * Polls the system's last-input time once a second on the given window's dispatcher. It raises
 * UserIsIdle or UserReturn on that dispatcher's thread, and only when the idle state flips. The
 * timer starts in the constructor and StopMonitoring halts it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using FacebookChat;

namespace ChatFlow
{
    /// <summary>
    /// Watches keyboard and mouse input: UserIsIdle after none for the given time, UserReturn at the next.
    /// </summary>
    internal class UserIdle
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

        private readonly DispatcherTimer _timer;
        private readonly TimeSpan _idleTime;
        private bool _idle;

        public event ParameterlessEventHandler UserIsIdle;
        public event ParameterlessEventHandler UserReturn;

        public UserIdle(Window window, TimeSpan idleTime)
        {
            _idleTime = idleTime;
            _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, Tick, window.Dispatcher);
            _timer.Start();
        }

        public void StopMonitoring()
        {
            _timer.Stop();
        }

        private void Tick(object sender, EventArgs e)
        {
            // cbSize must hold the struct size (8 bytes) or the call fails, and on failure the
            // tick is skipped.
            LASTINPUTINFO info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            if (!GetLastInputInfo(ref info))
                return;

            // Both counts are in milliseconds, and the unsigned subtraction survives the tick
            // counter wrapping: a TickCount of 5000 against a dwTime of 4294966296 gives 6000.
            bool idle = unchecked((uint)Environment.TickCount - info.dwTime) >= _idleTime.TotalMilliseconds;
            // _idle starts false, so if the first tick already finds the user idle, UserIsIdle is
            // raised.
            if (idle == _idle)
                return;

            _idle = idle;
            ParameterlessEventHandler handler = idle ? UserIsIdle : UserReturn;
            if (handler != null)
                handler();
        }
    }
}
