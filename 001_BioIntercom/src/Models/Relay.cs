/*
 * Plain holder for a relay's name and an integer time setting.
 */
namespace BioIntercom.Models
{
    public class Relay
    {
        public string Name { get; set; }
        public int Time { get; set; }
    }
}
