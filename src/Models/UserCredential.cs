using LiteDB;

namespace BRIREREL.Models;

/// <summary>
/// Every instance defaults to key 1, so all saves address the same stored record.
/// </summary>
public class UserCredential
{
    [BsonId]
    public int Id { get; set; } = 1; // We'll only store one credential set

    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;
}
