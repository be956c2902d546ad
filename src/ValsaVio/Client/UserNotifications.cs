/*
 * Calls into Windows CE's coredll to set a timed notification that starts an application, clear
 * such a notification by its handle, switch unattended power mode on or off and reset the system
 * idle timer. The class holds no state; the handle RunApplication returns is the only value
 * carried between calls, and ClearNotification takes it.
 */
using System;
using System.Runtime.InteropServices;

namespace ValsaVio.Client
{
    /// <summary>
    /// The device's notification and power calls: a timed start of an application, its removal,
    /// unattended mode and the idle timer.
    /// </summary>
    public class UserNotifications
    {
        private const int CNT_TIME = 2;
        private const int PPN_UNATTENDEDMODE = 3;

        /// <summary>
        /// Eight shorts in Win32 SYSTEMTIME order; the sequential layout keeps that order when the
        /// struct is marshalled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEMTIME
        {
            public short wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;

            /// <summary>
            /// Copies the fields as they stand, with no time-zone conversion. DayOfWeek counts
            /// Sunday as 0, as SYSTEMTIME does, so the cast needs no shift.
            /// </summary>
            public SYSTEMTIME(DateTime t)
            {
                wYear = (short)t.Year; wMonth = (short)t.Month; wDayOfWeek = (short)t.DayOfWeek; wDay = (short)t.Day;
                wHour = (short)t.Hour; wMinute = (short)t.Minute; wSecond = (short)t.Second; wMilliseconds = (short)t.Millisecond;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CE_NOTIFICATION_TRIGGER
        {
            public int dwSize;
            public int dwType;
            public int dwEvent;
            public string lpszApplication;
            public string lpszArguments;
            public SYSTEMTIME stStartTime;
            public SYSTEMTIME stEndTime;
        }

        [DllImport("coredll.dll")]
        private static extern IntPtr CeSetUserNotificationEx(IntPtr hNotification, ref CE_NOTIFICATION_TRIGGER trigger, IntPtr notification);
        [DllImport("coredll.dll")]
        private static extern bool CeClearUserNotification(IntPtr hNotification);
        [DllImport("coredll.dll")]
        private static extern bool PowerPolicyNotify(int dwMessage, int dwData);
        /// <summary>
        /// The EntryPoint rename frees the name SystemIdleTimerReset for the public wrapper below.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint = "SystemIdleTimerReset")]
        private static extern void NativeSystemIdleTimerReset();

        /// <summary>
        /// Starts the application with the arguments at the time given. Returns the handle of the
        /// notification, zero when none was set.
        /// </summary>
        public static IntPtr RunApplication(string application, string arguments, DateTime time)
        {
            CE_NOTIFICATION_TRIGGER trigger = new CE_NOTIFICATION_TRIGGER();
            // The native side reads dwSize to learn how large the struct it was handed is.
            trigger.dwSize = Marshal.SizeOf(typeof(CE_NOTIFICATION_TRIGGER));
            trigger.dwType = CNT_TIME;
            trigger.lpszApplication = application;
            trigger.lpszArguments = arguments;
            trigger.stStartTime = new SYSTEMTIME(time);
            // Start and end are the same moment.
            trigger.stEndTime = new SYSTEMTIME(time);
            // A zero first handle asks for a new notification; the returned handle is what
            // ClearNotification later takes.
            return CeSetUserNotificationEx(IntPtr.Zero, ref trigger, IntPtr.Zero);
        }

        public static bool ClearNotification(IntPtr handle)
        {
            return CeClearUserNotification(handle);
        }

        public static void EnterUnattendedMode()
        {
            // The data flag 1 turns unattended mode on and 0 turns it off; PowerPolicyNotify's
            // result is dropped, so a failure goes unreported.
            PowerPolicyNotify(PPN_UNATTENDEDMODE, 1);
        }

        public static void LeaveUnattendedMode()
        {
            PowerPolicyNotify(PPN_UNATTENDEDMODE, 0);
        }

        public static void SystemIdleTimerReset()
        {
            NativeSystemIdleTimerReset();
        }
    }
}
