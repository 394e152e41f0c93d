/*
 * Holds one chat message's sender, text and date, and derives string flags marking whether the
 * server or the local user sent it.
 */
using System;

namespace BioIntercom.Models
{
    public class Message
    {
        public string Sender { get; set; }
        public string Content { get; set; }
        public string ByServer
        {
            get
            {
                // Flags are the strings "True" or "False", not bools; a null Sender or any other
                // name gives "False".
                if (Sender != null && Sender == "Server")
                {
                    return "True";
                }
                return "False";
            }
        }
        public string ByClient
        {
            get
            {
                if (Sender != null && Sender == "You")
                {
                    return "True";
                }
                return "False";
            }
        }
        public DateTime Date { get; set; }
    }
}
