/*
 * LiteDB record for a registration format, keyed by its mask string.
 */
using LiteDB;

namespace BRIREREL.Models;

public class RegistrationFormat
{
    [BsonId]
    public string Mask { get; set; }
    
    public string Name { get; set; }
    public string Type { get; set; }
    public string Regex { get; set; }
}
