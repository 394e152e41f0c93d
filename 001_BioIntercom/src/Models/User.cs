/*
 * Stores a user's raw data and name as bytes, and converts the name to and from UTF-8 text.
 */
using System.Text;

namespace BioIntercom.Models
{
    public class User
    {
        public byte[] Data { get; set; }

        public byte[] Name { get; set; }

        public string NameString { get => GetNameString(); }

        private string GetNameString()
        {
            // Falls back to the fixed German word for user when no name bytes are set.
            if (Name == null)
                return "Benutzer";
            return System.Text.Encoding.UTF8.GetString(Name);
        }

        public void SetName(string name)
        {
            Name = System.Text.Encoding.UTF8.GetBytes(name);
        }
    }
}
