/*
 * Plain editable user record: name, numeric password and smartphone values, access flags for each
 * relay, and a blocked flag.
 */
namespace BioIntercom.Models
{
    public class UserData
    {
        public string Name { get; set; }
        public int Password { get; set; }
        public int Smartphone { get; set; }
        public bool Relay1 { get; set; }
        public bool Relay2 { get; set; }
        public bool Blocked { get; set; }
    }
}
