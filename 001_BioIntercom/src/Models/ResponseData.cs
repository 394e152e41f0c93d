using System.Collections.Generic;

namespace BioIntercom.Models
{
    /// <summary>
    /// One decoded device reply. Users, Logs and Data stay null unless assigned, so check them
    /// before use.
    /// </summary>
    public class ResponseData
    {
        public byte Command { get; set; }

        public bool MasterFinger { get; set; }

        public List<User> Users { get; set; }

        public List<Log> Logs { get; set; }

        /// <summary>
        /// The default 0 matches none of the codes below, so an unset result never reads as OK.
        /// </summary>
        public byte Result { get; set; } = 0;

        public byte[] Data { get; set; }

        public bool Timeout { get; set; }

        /// <summary>
        /// Device result codes for Result, all in the range 0x80 to 0x8C.
        /// </summary>
        public const byte OK = 0x80;    // Operation hat geklappt.
        public const byte ERROR = 0x81;    // Fehler bei der Übertragung.
        public const byte BAD_IMAGE = 0x82;    // Konnte kein Fingerbild zur Template Berechnung verwenden. Verletzen Sie nicht die Spezifikation bei der Bildvorbereitung.
        public const byte BAD_FPT = 0x83;    // Finger-Template ungültig oder falsch.
        public const byte DB_FULL = 0x84;    // Datenbank ist voll.
        public const byte DB_EMPTY = 0x85;    // Datenbank ist leer.
        public const byte IDS_USED = 0x86;    // ID-Nummer bereits vergeben.
        public const byte IDS_UNKNOWN = 0x87;    // ID-Nummer unbekannt.

        public const byte RECOGNIZED = 0x88;    // Der Finger-print-Match wird erkannt.
        public const byte NOT_RECOGNIZED = 0x89;    // Finger-print-Match-Score ist unter dem Mindestwert. Übereinstimmung wird nicht erkannt.
        public const byte NO_IMAGE = 0x8A;    // Kein Bild (oder wischen). Fingerprint-Daten werden nicht erfasst.
        public const byte NO_MATCH = 0x8B;    // Sie haben CMD_EXIST verwendet, um nachzusehen ob die Fingerabdruck-ID existiert, haben jedoch eine ungültige ID verwendet. Sie müssten CMD_IDS_USED/CMD_UIDS_USED verwenden, um nachzusehen welche IDs vergeben sind.
        public const byte AUTH_FAILED = 0x8C;    // Fingerprint-Authentifizierung fehlgeschlagen.
    }
}
