/*
 * Plain record of one log line: a name, a time and a relay number.
 */
using System;

namespace BioIntercom.Models
{
    public class LogEntry
    {
        public string Name { get; set; }
        public DateTime Time { get; set; }
        public int Relay { get; set; }
    }
}
