using LiteDB;

namespace BRIREREL.Models
{
    /// <summary>
    /// A single key/value setting row.
    /// Stored in the "app_settings" LiteDB collection.
    /// Using a plain string Label as the primary key (_id) ensures only one
    /// row exists per setting.
    /// </summary>
    public class AppSetting
    {
        [BsonId]
        public string Label { get; set; } = string.Empty;
        /// <summary>
        /// Value is always text, and an unset value is empty rather than null.
        /// </summary>
        public string Value { get; set; } = string.Empty;
    }
}
