/*
 * Carries the saved servers and announcements as event data, so one settings-saved event hands
 * handlers both objects.
 */
using System;
using Winify.Announcements;
using Winify.Servers;

namespace Winify.Settings
{
    public class SettingsSavedEventArgs : EventArgs
    {
        /// <summary>
        /// Stores the arguments without null checks; the get-only properties keep handlers from
        /// replacing them.
        /// </summary>
        public SettingsSavedEventArgs(Servers.Servers servers, Announcements.Announcements announcements)
        {
            Servers = servers;
            Announcements = announcements;
        }

        public Servers.Servers Servers { get; }
        public Announcements.Announcements Announcements { get; }
    }
}
