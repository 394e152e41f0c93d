/*
 * Describes one access log record: when it happened, which user, and which relays fired, with
 * Relays turning the two flags into a localized message.
 */
using BioIntercom.Resources;
using System;

namespace BioIntercom.Models
{
    public class Log
    {
        public DateTime DateTime { get; set; }

        public User User { get; set; }

        public bool Relay1 { get; set; }

        public bool Relay2 { get; set; }

        public string Relays { get => GetRelayString(); }
        /// <summary>
        /// The combined case is checked first; otherwise both flags being true would match the
        /// Relay1 branch alone.
        /// </summary>
        private string GetRelayString()
        {
            if (Relay1 && Relay2)
                return AppResources.Relays1and2Activated;
            if (Relay1)
                return AppResources.Relay1Activated;
            if (Relay2)
                return AppResources.Relay2Activated;
            return AppResources.NoRelayActivated;
        }

        /// <summary>
        /// All five int fields default to -1 until they are assigned.
        /// </summary>
        public int Type { get; set; } = -1;

        public int Relay1_Old { get; set; } = -1;

        public int Relay1_New { get; set; } = -1;

        public int Relay2_Old { get; set; } = -1;

        public int Relay2_New { get; set; } = -1;
    }
}
