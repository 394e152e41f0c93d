/*
 * Holds one device's state for display: name, firmware, two relays, logs and users, with capacity
 * figures derived from the fixed size of 15.
 */
using System.Collections.ObjectModel;

namespace BioIntercom.Models
{
    public class DeviceData
    {
        public string Name { get; set; }

        public string Firmware { get; set; }

        public int Space
        { get => 15; }

        public int MasterCode = 8520;

        public int Used
        { get => Users.Count; }

        /// <summary>
        /// Reads Users.Count, so Users must be set first; with 4 users this gives 15 - 4 = 11.
        /// </summary>
        public int Free
        { get => 15 - Users.Count; }

        public Relay Relay1 { get; set; }
        public Relay Relay2 { get; set; }

        public ObservableCollection<LogEntry> Logs { get; set; }
        public ObservableCollection<UserData> Users { get; set; }
    }
}
