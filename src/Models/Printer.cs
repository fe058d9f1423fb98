using System;
using LiteDB;

namespace BRIREREL.Models
{
    /// <summary>Printer/Plotter model.
    /// Stored in the "printers" LiteDB collection.</summary>
    public class Printer
    {
        /// <summary>
        /// Rows in printer_plate_settings point to a printer through this Id in their PrinterId.
        /// Changing it would detach those rows.
        /// </summary>
        [BsonId]
        public ObjectId Id { get; set; }

        /// <summary>GUI / UI friendly name of the printer (can be changed).</summary>
        public string DisplayName { get; set; }

        /// <summary>Physical name of the printer from Windows.
        /// Usually matches the display name, but is internal.</summary>
        public string? DriverName { get; set; }

        /// <summary>Local device PNP ID of this printer.</summary>
        public string? DeviceId { get; set; }

        /// <summary>A key that identifies this printer.</summary>
        public string UniqueKey { get; set; }

        /// <summary>When this printer was last seen.</summary>
        public DateTime LastSeen { get; set; }
    }
}
