/*
 * Stores the application's local state in one LiteDB file: printed plates, printers and their
 * per-template calibration, registration formats, plate and registration-plate templates,
 * settings, print counters and jobs, the signed-in user's details and credential, and showroom
 * designs, drafts and images. Every public operation goes through ExecuteWithDatabase, which takes
 * a process-wide lock, opens the file, runs the work and disposes the database, so no connection
 * is held between calls. Ownership is read on each call from the email inside the single stored
 * user-details JSON row, and custom plate templates, registration plate templates and showroom
 * rows are filtered by it. Until a user-details JSON with an email has been saved, that owner is
 * an empty string, or "(unknown user)" for showroom rows. Showroom designs carry a NeedsSync flag
 * and timestamps, which the sync methods compare to decide whether the local or the server copy
 * wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LiteDB;
using BRIREREL.Helpers;
using System.Text.Json;
using System.Linq;
using System.Security.Cryptography;
using BRIREREL.Models;
using BRIREREL.Models.Showroom;

namespace BRIREREL.Services
{
    /// <summary>
    /// An instance holds only a file path; all state lives in the database file. The lock is
    /// static, so separate instances in one process also wait on each other.
    /// </summary>
    public class DatabaseService
    {
        /// <summary>
        /// Set once by a constructor; every operation reopens the file at this path rather than
        /// keeping a handle.
        /// </summary>
        private readonly string _dbPath;

        /// <summary>
        /// Showroom designs and drafts are partitioned by owner email, while images are keyed by
        /// content hash alone and are shared by every owner.
        /// </summary>
        private const string ShowroomDesignsCollection = "showroom_designs";
        private const string ShowroomImagesCollection = "showroom_images";
        private const string ShowroomDraftsCollection = "showroom_drafts";
        /// <summary>
        /// Static, so every DatabaseService in the process shares one lock, even instances built on
        /// different file paths.
        /// </summary>
        private static readonly object _lockObject = new object();
        /// <summary>
        /// Holds RegistrationPlate rows; the other collections are named by literals at each use.
        /// </summary>
        private readonly string _platesCollectionName = "plates";

        public DatabaseService()
        {
            // Resolves to a BRIREREL folder under the user's roaming application-data directory.
            var appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BRIREREL"
            );
            // Creates the folder on first run and does nothing when it already exists.
            Directory.CreateDirectory(appDataPath);
            _dbPath = Path.Combine(appDataPath, "plates.db");
        }

        /// <summary>
        /// Uses the given path unchanged and creates no folder.
        /// </summary>
        internal DatabaseService(string dbPath)
        {
            _dbPath = dbPath;
        }

        /// <summary>
        /// Returns the operation's result after the database has been disposed. That is why the
        /// queries here call ToList inside the lambda: an enumerable left unread would only be read
        /// after the file is closed.
        /// </summary>
        private T ExecuteWithDatabase<T>(Func<LiteDatabase, T> operation)
        {
            // Monitor locks are reentrant, but a nested public call would still open a second
            // LiteDatabase on the same file. Helpers that need data partway through an operation
            // therefore take the already-open db, as GetCurrentUserEmailInternal does.
            lock (_lockObject)
            {
                using (var db = new LiteDatabase(_dbPath))
                {
                    return operation(db);
                }
            }
        }

        /// <summary>
        /// Same open, run, dispose sequence as the generic overload, for operations with no result.
        /// </summary>
        private void ExecuteWithDatabase(Action<LiteDatabase> operation)
        {
            lock (_lockObject)
            {
                using (var db = new LiteDatabase(_dbPath))
                {
                    operation(db);
                }
            }
        }

        /// <summary>
        /// Gets the current user's email from database (for plate template ownership).
        /// </summary>
        private string GetCurrentUserEmailInternal(LiteDatabase db)
        {
            // Looks for the email in three places and the first string found wins: a root "email",
            // then "data.email", then "user.email". For example, a JSON with no root email whose
            // data object holds one yields the data value.
            try
            {
                var col = db.GetCollection<UserDetails>("user_details");
                // Id 1 is the single row SaveUserDetails writes, so there is only ever one current
                // user.
                var record = col.FindById(1);
                var json = record?.JsonData ?? "";
                if (string.IsNullOrEmpty(json))
                    return "";
                // A non-object root, such as an array, makes TryGetProperty throw; the catch below
                // turns that into an empty result.
                var root = JsonDocument.Parse(json).RootElement;
                if (root.TryGetProperty("email", out var email) && email.ValueKind == JsonValueKind.String)
                    return email.GetString() ?? "";
                // The value must be a JSON string; an email given as a number or null is skipped
                // and the next location is tried.
                if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
                    && data.TryGetProperty("email", out var dataEmail) && dataEmail.ValueKind == JsonValueKind.String)
                    return dataEmail.GetString() ?? "";
                if (root.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object
                    && user.TryGetProperty("email", out var userEmail) && userEmail.ValueKind == JsonValueKind.String)
                    return userEmail.GetString() ?? "";
            }
            catch (Exception)
            {
            }
            // Reached when there is no row, the JSON is empty or malformed, or no email string
            // exists, so callers cannot tell "no user" from "unreadable details".
            return "";
        }

        /// <summary>
        /// Catalogue templates (IsCustom false) are visible to everyone; custom templates appear
        /// only when OwnerEmail matches the current email, ignoring case.
        /// </summary>
        private List<PlateTemplate> GetAllPlateTemplatesInternal(LiteDatabase db)
        {
            var col = db.GetCollection<PlateTemplate>("plate_templates");
            var currentEmail = GetCurrentUserEmailInternal(db);
            // Example: with the current email "" (nobody signed in), a custom row whose OwnerEmail
            // is "" still matches, while one owned by a real address is hidden.
            return col.FindAll()
                .Where(t => !t.IsCustom || string.Equals(t.OwnerEmail, currentEmail, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Always inserts a new row; there is no update path for plates here.
        /// </summary>
        public void SavePlate(RegistrationPlate plate)
        {
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<RegistrationPlate>(_platesCollectionName);
                col.Insert(plate);
            });
        }

        /// <summary>
        /// Returns every stored plate, with no owner filter.
        /// </summary>
        public List<RegistrationPlate> GetAllPlates()
        {
            return ExecuteWithDatabase(db => db.GetCollection<RegistrationPlate>(_platesCollectionName).FindAll().ToList());
        }

        public List<Printer> GetAllPrinters()
        {
            // Returns every registered printer regardless of user.
            return ExecuteWithDatabase(db => db.GetCollection<Printer>("printers").FindAll().ToList());
        }

        public List<RegistrationFormat> GetAllRegistrationFormats()
        {
            // Returns the rows written by SeedPlateFormatsIfMissing.
            return ExecuteWithDatabase(db => db.GetCollection<RegistrationFormat>("registration_formats").FindAll().ToList());
        }

        /// <summary>
        /// Deleting an id that is not present leaves the collection unchanged.
        /// </summary>
        public void DeletePlate(int id)
        {
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<RegistrationPlate>(_platesCollectionName);
                col.Delete(id);
            });
        }

        /// <summary>
        /// Printers are matched by UniqueKey, not by their database id.
        /// </summary>
        public void RegisterPrinterIfNeeded(Printer printer)
        {
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<Printer>("printers");
                // FindOne returns the first match, so at most one row per key is touched here.
                var existing = col.FindOne(p => p.UniqueKey == printer.UniqueKey);

                if (existing == null)
                {
                    // A new printer is stored exactly as passed, including whatever LastSeen the
                    // caller set.
                    col.Insert(printer);
                }
                else
                {
                    // For a known printer only LastSeen changes, set to local time; other fields
                    // of the passed printer are not written.
                    existing.LastSeen = DateTime.Now;
                    col.Update(existing);
                }
            });
        }

        public void SeedPlateFormatsIfMissing()
        {
            ExecuteWithDatabase(db =>
            {
                // Drop the collection if it exists to ensure we re-seed with the latest formats
                db.DropCollection("registration_formats");

                // The drop above runs on every call, so this reseeds the formats each time and any
                // edits to this collection are lost.
                var col = db.GetCollection<RegistrationFormat>("registration_formats");
                // Mask uses L for a letter and N for a digit, mirroring the Regex beside it; there
                // are 31 formats. Each regex is anchored, expects uppercase letters and exactly
                // one space. Example: "AB12 CDE" matches only the first, current-style entry,
                // while "A1 BCD" matches the one-digit prefix entry.
                var formats = new List<RegistrationFormat>
                {
                    new RegistrationFormat { Mask = "LLNN LLL", Name = "Current (2001–Present)", Type = "current", Regex = "^[A-Z]{2}[0-9]{2} [A-Z]{3}$" },
                    new RegistrationFormat { Mask = "LN LLL", Name = "Prefix (1 digit)", Type = "prefix", Regex = "^[A-Z]{1}[0-9]{1} [A-Z]{3}$" },
                    new RegistrationFormat { Mask = "LNN LLL", Name = "Prefix (2 digits)", Type = "prefix", Regex = "^[A-Z]{1}[0-9]{2} [A-Z]{3}$" },
                    new RegistrationFormat { Mask = "LNNN LLL", Name = "Prefix (3 digits)", Type = "prefix", Regex = "^[A-Z]{1}[0-9]{3} [A-Z]{3}$" },
                    new RegistrationFormat { Mask = "LLL NL", Name = "Suffix (1 digit)", Type = "suffix", Regex = "^[A-Z]{3} [0-9]{1}[A-Z]{1}$" },
                    new RegistrationFormat { Mask = "LLL NNL", Name = "Suffix (2 digits)", Type = "suffix", Regex = "^[A-Z]{3} [0-9]{2}[A-Z]{1}$" },
                    new RegistrationFormat { Mask = "LLL NNNL", Name = "Suffix (3 digits)", Type = "suffix", Regex = "^[A-Z]{3} [0-9]{3}[A-Z]{1}$" },
                    new RegistrationFormat { Mask = "L N", Name = "Dateless L N", Type = "dateless", Regex = "^[A-Z]{1} [0-9]{1}$" },
                    new RegistrationFormat { Mask = "L NN", Name = "Dateless L NN", Type = "dateless", Regex = "^[A-Z]{1} [0-9]{2}$" },
                    new RegistrationFormat { Mask = "L NNN", Name = "Dateless L NNN", Type = "dateless", Regex = "^[A-Z]{1} [0-9]{3}$" },
                    new RegistrationFormat { Mask = "L NNNN", Name = "Dateless L NNNN", Type = "dateless", Regex = "^[A-Z]{1} [0-9]{4}$" },
                    new RegistrationFormat { Mask = "LL N", Name = "Dateless LL N", Type = "dateless", Regex = "^[A-Z]{2} [0-9]{1}$" },
                    new RegistrationFormat { Mask = "LL NN", Name = "Dateless LL NN", Type = "dateless", Regex = "^[A-Z]{2} [0-9]{2}$" },
                    new RegistrationFormat { Mask = "LL NNN", Name = "Dateless LL NNN", Type = "dateless", Regex = "^[A-Z]{2} [0-9]{3}$" },
                    new RegistrationFormat { Mask = "LL NNNN", Name = "Dateless LL NNNN", Type = "dateless", Regex = "^[A-Z]{2} [0-9]{4}$" },
                    new RegistrationFormat { Mask = "LLL N", Name = "Dateless LLL N", Type = "dateless", Regex = "^[A-Z]{3} [0-9]{1}$" },
                    new RegistrationFormat { Mask = "LLL NN", Name = "Dateless LLL NN", Type = "dateless", Regex = "^[A-Z]{3} [0-9]{2}$" },
                    new RegistrationFormat { Mask = "LLL NNN", Name = "Dateless LLL NNN", Type = "dateless", Regex = "^[A-Z]{3} [0-9]{3}$" },
                    new RegistrationFormat { Mask = "LLL NNNN", Name = "Dateless LLL NNNN", Type = "dateless", Regex = "^[A-Z]{3} [0-9]{4}$" },
                    new RegistrationFormat { Mask = "N L", Name = "Dateless N L", Type = "dateless", Regex = "^[0-9]{1} [A-Z]{1}$" },
                    new RegistrationFormat { Mask = "NN L", Name = "Dateless NN L", Type = "dateless", Regex = "^[0-9]{2} [A-Z]{1}$" },
                    new RegistrationFormat { Mask = "NNN L", Name = "Dateless NNN L", Type = "dateless", Regex = "^[0-9]{3} [A-Z]{1}$" },
                    new RegistrationFormat { Mask = "NNNN L", Name = "Dateless NNNN L", Type = "dateless", Regex = "^[0-9]{4} [A-Z]{1}$" },
                    new RegistrationFormat { Mask = "N LL", Name = "Dateless N LL", Type = "dateless", Regex = "^[0-9]{1} [A-Z]{2}$" },
                    new RegistrationFormat { Mask = "NN LL", Name = "Dateless NN LL", Type = "dateless", Regex = "^[0-9]{2} [A-Z]{2}$" },
                    new RegistrationFormat { Mask = "NNN LL", Name = "Dateless NNN LL", Type = "dateless", Regex = "^[0-9]{3} [A-Z]{2}$" },
                    new RegistrationFormat { Mask = "NNNN LL", Name = "Dateless NNNN LL", Type = "dateless", Regex = "^[0-9]{4} [A-Z]{2}$" },
                    new RegistrationFormat { Mask = "N LLL", Name = "Dateless N LLL", Type = "dateless", Regex = "^[0-9]{1} [A-Z]{3}$" },
                    new RegistrationFormat { Mask = "NN LLL", Name = "Dateless NN LLL", Type = "dateless", Regex = "^[0-9]{2} [A-Z]{3}$" },
                    new RegistrationFormat { Mask = "NNN LLL", Name = "Dateless NNN LLL", Type = "dateless", Regex = "^[0-9]{3} [A-Z]{3}$" },
                    new RegistrationFormat { Mask = "NNNN LLL", Name = "Dateless NNNN LLL", Type = "dateless", Regex = "^[0-9]{4} [A-Z]{3}$" }
                };
                // One bulk insert writes all 31 formats, letting LiteDB assign their ids.
                col.InsertBulk(formats);
            });
        }

        public void SaveRegistrationPlateTemplate(RegistrationPlateTemplate template)
        {
            ExecuteWithDatabase(db =>
            {
                try
                {
                    // The caller's OwnerEmail is overwritten with the current user's before
                    // saving, so a template saved by one user cannot be filed under another.
                    // Upsert then keys on the template's Id: an unknown Id inserts and a known Id
                    // replaces.
                    var col = db.GetCollection<RegistrationPlateTemplate>("registration_plate_templates");
                    
                    // Always set owner email to current user before saving
                    template.OwnerEmail = GetCurrentUserEmailInternal(db);
                    
                    // Use Upsert to handle both insert and update
                    col.Upsert(template);
                    
                    // Verify the save was successful
                    var savedTemplate = col.FindById(template.Id);
                }
                catch (Exception)
                {
                    throw;
                }
            });
        }

        /// <summary>
        /// Registration plate templates have no shared catalogue; only the current user's rows are
        /// returned.
        /// </summary>
        public List<RegistrationPlateTemplate> GetAllRegistrationPlateTemplates()
        {
            return ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<RegistrationPlateTemplate>("registration_plate_templates");
                var currentEmail = GetCurrentUserEmailInternal(db);
                // Sorted by LastUsed descending, so the most recently used template comes first.
                return col.FindAll()
                    .Where(t => string.Equals(t.OwnerEmail, currentEmail, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(t => t.LastUsed)
                    .ToList();
            });
        }

        /// <summary>
        /// Looks up by id with no owner check, and returns null when the id is unknown.
        /// </summary>
        public RegistrationPlateTemplate? GetRegistrationPlateTemplate(ObjectId id)
        {
            return ExecuteWithDatabase(db => db.GetCollection<RegistrationPlateTemplate>("registration_plate_templates").FindById(id));
        }

        /// <summary>
        /// A template owned by someone else is left untouched, without any signal to the caller.
        /// </summary>
        public void DeleteRegistrationPlateTemplate(ObjectId id)
        {
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<RegistrationPlateTemplate>("registration_plate_templates");
                var template = col.FindById(id);
                
                // When no row has this id, the ownership check is skipped and the Delete below
                // removes nothing.
                if (template != null)
                {
                    var currentEmail = GetCurrentUserEmailInternal(db);
                    // Only allow deletion if template belongs to current user
                    if (!string.Equals(template.OwnerEmail, currentEmail, StringComparison.OrdinalIgnoreCase))
                    {
                        // Returning from the lambda only ends this operation; the lock is still
                        // released by ExecuteWithDatabase.
                        return;
                    }
                }
                
                col.Delete(id);
            });
        }

        /// <summary>
        /// Stamps local time on the current user's template, which moves it to the top of
        /// GetAllRegistrationPlateTemplates.
        /// </summary>
        public void UpdateRegistrationPlateTemplateLastUsed(ObjectId id)
        {
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<RegistrationPlateTemplate>("registration_plate_templates");
                var template = col.FindById(id);
                if (template != null)
                {
                    var currentEmail = GetCurrentUserEmailInternal(db);
                    // Only update if template belongs to current user
                    if (!string.Equals(template.OwnerEmail, currentEmail, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    
                    // Local time, unlike the UTC timestamps used for showroom rows.
                    template.LastUsed = DateTime.Now;
                    col.Update(template);
                }
            });
        }

        /// <summary>
        /// Replaces stored templates that still use a single PlateTemplateId, then seeds one demo
        /// template into an empty collection.
        /// </summary>
        public void SeedRegistrationPlateTemplatesIfMissing()
        {
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<RegistrationPlateTemplate>("registration_plate_templates");

                // Delete all registration plate templates with the old structure (ID reference approach) and reseed with latest template
                var allExistingTemplates = col.FindAll().ToList();
                // An old-format row is one whose front and rear template ids are both 0 while
                // PlateTemplateId is set. A single such row, whatever its owner, triggers dropping
                // the whole collection.
                var hasOldStructure = allExistingTemplates.Any(t => t.FrontPlateTemplateId == 0 && t.RearPlateTemplateId == 0 && t.PlateTemplateId != ObjectId.Empty);
                
                if (hasOldStructure)
                {
                    // Drop the entire collection and recreate it
                    db.DropCollection("registration_plate_templates");
                    // The handle is fetched again after the drop so the count below sees the new,
                    // empty collection.
                    col = db.GetCollection<RegistrationPlateTemplate>("registration_plate_templates");
                }

                // Any existing row, from any owner, stops seeding, so a second user gets no demo
                // template once one exists.
                if (col.Count() > 0)
                    return; // Templates already exist with correct structure

                // Seed Brararia Plates as a demo template with both front and rear plates
                var defaultPlate = GetAllPlateTemplatesInternal(db)
                    .FirstOrDefault(p => p.Id == 1);
                // Seeding needs plate template id 1 to be visible to the current user, either as a
                // catalogue template or as a custom template they own; without it nothing is
                // inserted.
                if (defaultPlate == null)
                    return;

                // Front and rear both point at plate template 1, with borders on and flags off;
                // the font sizes and y positions are fixed demo values.
                var templates = new List<RegistrationPlateTemplate>
                {
                    new RegistrationPlateTemplate
                    {
                        // Owned by whoever is signed in during seeding, so other users will not
                        // see it in GetAllRegistrationPlateTemplates.
                        Name = "Brararia Demo Template",
                        OwnerEmail = GetCurrentUserEmailInternal(db),
                        DealerName = "Brararia Plates",
                        Postcode = "SW1A 1AA",
                        
                        // Front plate settings - using plate template ID 1
                        FrontHasBorder = true,
                        FrontHasFlag = false, // Disable international flag
                        FrontFlagPosition = "Both",
                        FrontPlateTemplateId = 1,
                        FrontDealerNameFontName = "Arial",
                        FrontDealerNameFontSize = 16,
                        FrontDealerYPosition = 0,
                        FrontPostCodeFontName = "Arial",
                        FrontPostCodeFontSize = 16,
                        FrontPostCodeYPosition = 0,
                        
                        // Rear plate settings - using plate template ID 1
                        RearHasBorder = true,
                        RearHasFlag = false, // Disable international flag
                        RearFlagPosition = "Both",
                        RearPlateTemplateId = 1,
                        RearDealerNameFontName = "Arial",
                        RearDealerNameFontSize = 16,
                        RearDealerYPosition = 0,
                        RearPostCodeFontName = "Arial",
                        RearPostCodeFontSize = 16,
                        RearPostCodeYPosition = 0
                    }
                };

                col.InsertBulk(templates);
            });
        }

        /// <summary>
        /// Opens the database for each log line, so logging waits on the same lock as every other
        /// operation.
        /// </summary>
        public void WriteLog(string message, string level = "Info", string source = "App", string? details = null)
        {
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<LogEntry>("logs");
                // Only these four fields are set here; any other LogEntry values come from its own
                // defaults.
                var entry = new LogEntry
                {
                    Level = level,
                    Message = message,
                    Source = source,
                    Details = details
                };
                col.Insert(entry);
            });
        }

        /// <summary>
        /// The credential lives at fixed id 1; with none stored, LiteDB returns null.
        /// </summary>
        public UserCredential GetUserCredential()
        {
            return ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<UserCredential>("credentials");
                return col.FindById(1); 
            });
        }

        /// <summary>
        /// Overwrites the single credential row at id 1, so only one credential is ever kept.
        /// </summary>
        public void SaveUserCredential(string username, string password)
        {
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<UserCredential>("credentials");
                // The password is hashed before it reaches the record; the plain text is never
                // written.
                var cred = new UserCredential { Id = 1, Username = username, Password = HashPassword(password) };
                col.Upsert(cred);
            });
        }

        /// <summary>
        /// Only a salted PBKDF2 hash of the password is kept, never the password itself; an empty
        /// password (a clear) stays empty.
        /// </summary>
        private static string HashPassword(string password)
        {
            // Returns before salting, so clearing the password stores an empty string rather than
            // a hash.
            if (string.IsNullOrEmpty(password))
                return string.Empty;
            // A fresh random 16-byte salt per call means saving the same password twice gives
            // different stored strings.
            var salt = RandomNumberGenerator.GetBytes(16);
            // PBKDF2 with SHA-256 and 100,000 iterations, producing a 32-byte key.
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
            // Stored as salt and hash in base64 joined by a colon: 16 bytes encode to 24
            // characters and 32 bytes to 44, so every stored value is 69 characters long. A
            // checker must split on the colon and rerun PBKDF2 with the same parameters.
            return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Same visibility rule as GetAllPlateTemplatesInternal: catalogue templates plus the
        /// current user's custom ones.
        /// </summary>
        public List<PlateTemplate> GetAllPlateTemplates()
        {
            return ExecuteWithDatabase(db => GetAllPlateTemplatesInternal(db));
        }


        /// <summary>
        /// Swaps in a new catalogue while keeping every user's custom templates, whoever owns them.
        /// </summary>
        public void ReplaceAllPlateTemplates(List<PlateTemplate> newTemplates)
        {
            ExecuteWithDatabase(db =>
            {
                try
                {
                    // The custom rows must be read before the drop below, because the drop deletes
                    // them along with the catalogue.
                    var col = db.GetCollection<PlateTemplate>("plate_templates");
                    
                    // IMPORTANT: Get existing custom templates BEFORE dropping the collection
                    var existingCustomTemplates = col.Find(t => t.IsCustom == true).ToList();
                    
                    // Drop the entire collection to ensure clean state
                    db.DropCollection("plate_templates");
                    
                    // Recreate the collection with proper configuration
                    col = db.GetCollection<PlateTemplate>("plate_templates");
                    
                    // Mark all new templates as default (non-custom)
                    foreach (var template in newTemplates)
                    {
                        // The caller's objects are modified in place, so anything flagged custom
                        // in the incoming list becomes a catalogue entry.
                        template.IsCustom = false;
                    }
                    
                    // Insert new templates
                    if (newTemplates.Any())
                    {
                        // The catalogue goes in first. Custom templates are then re-added under
                        // their old ids, so what is stored against them, such as printer
                        // calibration, still matches; only an id the catalogue now uses gets a
                        // fresh one from LiteDB.
                        col.InsertBulk(newTemplates);
                    }
                    
                    // Restore custom templates that were deleted
                    if (existingCustomTemplates.Any())
                    {
                        // With an empty incoming list, the collection ends up holding only the
                        // preserved custom templates.
                        foreach (var customTemplate in existingCustomTemplates)
                        {
                            // Reset the ID to let LiteDB assign a new one only where the catalogue took it
                            var oldId = customTemplate.Id;
                            // Example: a custom template with old id 12 keeps 12 if the new
                            // catalogue has no id 12. If the catalogue now uses 12, its Id is
                            // reset to 0 so LiteDB assigns a new one, and printer_plate_settings
                            // rows saved against 12 then resolve to the catalogue template
                            // instead.
                            if (col.FindById(oldId) != null)
                                customTemplate.Id = 0;
                            // Insert, not Upsert, so a preserved id is re-created rather than
                            // overwriting a catalogue row.
                            col.Insert(customTemplate);
                        }
                    }
                    
                    // Verify the replacement was successful
                    var finalCount = col.Count();
                    
                }
                catch (Exception)
                {
                    throw;
                }
            });
        }

        /// <summary>
        /// Forces the row to custom, owned by the current user, with both timestamps set to local
        /// now, whatever the caller filled in.
        /// </summary>
        public void SaveCustomPlateTemplate(PlateTemplate template)
        {
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<PlateTemplate>("plate_templates");
                // Flags on the caller's object are changed before insert, so the caller sees the
                // stored values afterwards.
                template.IsCustom = true;
                template.OwnerEmail = GetCurrentUserEmailInternal(db);
                template.CreatedAt = DateTime.Now;
                template.UpdatedAt = DateTime.Now;
                col.Insert(template);
            });
        }

        /// <summary>
        /// Returns false, with nothing written, when the id is unknown, the row is a catalogue
        /// template, or it belongs to another user.
        /// </summary>
        public bool UpdateCustomPlateTemplate(PlateTemplate template)
        {
            return ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<PlateTemplate>("plate_templates");
                var existing = col.FindById(template.Id);
                
                // Catalogue templates cannot be edited through this path; only
                // ReplaceAllPlateTemplates changes them.
                if (existing == null || !existing.IsCustom)
                    return false;
                
                var currentEmail = GetCurrentUserEmailInternal(db);
                if (!string.Equals(existing.OwnerEmail, currentEmail, StringComparison.OrdinalIgnoreCase))
                    return false; // Only allow update if template belongs to current user
                
                template.IsCustom = true;
                // OwnerEmail and CreatedAt are copied from the stored row, so an update can
                // neither move the template to another owner nor reset its creation time.
                template.OwnerEmail = existing.OwnerEmail;
                template.CreatedAt = existing.CreatedAt;
                template.UpdatedAt = DateTime.Now;
                col.Update(template);
                return true;
            });
        }

        /// <summary>
        /// Returns true only after deleting a custom template owned by the current user.
        /// </summary>
        public bool DeleteCustomPlateTemplate(int templateId)
        {
            return ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<PlateTemplate>("plate_templates");
                var template = col.FindById(templateId);
                
                if (template == null)
                {
                    return false;
                }
                
                // Catalogue templates are refused, even though they have no owner.
                if (!template.IsCustom)
                {
                    return false;
                }
                
                // The ownership check runs last, after existence and custom status, so the email
                // is read only for candidate rows.
                var currentEmail = GetCurrentUserEmailInternal(db);
                if (!string.Equals(template.OwnerEmail, currentEmail, StringComparison.OrdinalIgnoreCase))
                    return false; // Only allow deletion if template belongs to current user
                
                col.Delete(templateId);
                return true;
            });
        }

        /// <summary>
        /// Unlike GetAllPlateTemplates, catalogue templates are excluded here.
        /// </summary>
        public List<PlateTemplate> GetCustomPlateTemplates()
        {
            return ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<PlateTemplate>("plate_templates");
                var currentEmail = GetCurrentUserEmailInternal(db);
                // IsCustom is filtered in the LiteDB query; the case-insensitive owner comparison
                // then runs in memory.
                return col.Find(t => t.IsCustom == true)
                    .Where(t => string.Equals(t.OwnerEmail, currentEmail, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            });
        }

        /// <summary>
        /// Calibration is stored per printer and plate template pair; returns null when that pair
        /// has none.
        /// </summary>
        public PrinterPlateSettings? GetPrinterPlateSettings(ObjectId printerId, int plateTemplateId)
        {
            return ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<PrinterPlateSettings>("printer_plate_settings");
                // FindOne returns the first row matching both ids.
                return col.FindOne(x =>
                    x.PrinterId == printerId &&
                    x.PlateTemplateId == plateTemplateId);
            });
        }

        /// <summary>
        /// Upsert keys on the settings object's own id, not on the printer and template pair. To
        /// change an existing pair, pass the object returned by GetPrinterPlateSettings.
        /// </summary>
        public void SavePrinterPlateSettings(PrinterPlateSettings settings)
        {
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<PrinterPlateSettings>("printer_plate_settings");
                col.Upsert(settings);
            });
        }

        /// <summary>
        /// Builds a plain-text report of templates, printers and calibration rows for display or
        /// logging.
        /// </summary>
        public string DumpDatabaseSummary()
        {
            return ExecuteWithDatabase(db =>
            {
                var output = new System.Text.StringBuilder();

                output.AppendLine("=== Plate Templates ===");
                // Lists every plate template, custom ones of all owners included, since no owner
                // filter is applied.
                var plates = db.GetCollection<PlateTemplate>("plate_templates").FindAll();
                foreach (var p in plates)
                {
                    output.AppendLine($"- {p.Name} | Font: {p.FontName} | Size: {p.WidthMm}x{p.HeightMm}mm | Lines: {p.NumberOfLines}");
                }

                output.AppendLine("\n=== Printers ===");
                var printers = db.GetCollection<Printer>("printers").FindAll();
                foreach (var pr in printers)
                {
                    output.AppendLine($"- {pr.DisplayName} | Key: {pr.UniqueKey}");
                }

                output.AppendLine("\n=== Printer Settings ===");
                var settings = db.GetCollection<PrinterPlateSettings>("printer_plate_settings").FindAll();
                foreach (var s in settings)
                {
                    // Offsets are printed in millimetres as stored.
                    output.AppendLine($"- PrinterId: {s.PrinterId}, PlateId: {s.PlateTemplateId} | OffsetX: {s.OffsetXmm}mm, OffsetY: {s.OffsetYmm}mm");
                }

                return output.ToString();
            });
        }


        /// <summary>
        /// The label is the record key, so setting an existing label replaces its value.
        /// </summary>
        public void SetAppSetting(string label, string value)
        {
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<AppSetting>("app_settings");
                // Creates a fresh record with just these two fields rather than reading the old
                // one, so nothing else from a previous row survives.
                var setting = new AppSetting { Label = label, Value = value };
                col.Upsert(setting);
            });
        }

        /// <summary>
        /// Returns null when the label has never been set.
        /// </summary>
        public string? GetAppSetting(string label)
        {
            return ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<AppSetting>("app_settings");
                // FindById with a string shows that the label is the document id in this
                // collection.
                var setting = col.FindById(label);
                return setting?.Value;
            });
        }

        /// <summary>
        /// Removing a label that is not set leaves the collection unchanged.
        /// </summary>
        public void DeleteAppSetting(string label)
        {
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<AppSetting>("app_settings");
                col.Delete(label);
            });
        }

        /// <summary>
        /// Materialized before the database closes, so the returned sequence stays readable.
        /// </summary>
        public IEnumerable<AppSetting> GetAllAppSettings()
        {
            return ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<AppSetting>("app_settings");
                return col.FindAll().ToList();
            });
        }

        /// <summary>
        /// Stored as an ordinary app setting under "access_token", so GetAppSetting("access_token")
        /// reads it back and DeleteAppSetting removes it.
        /// </summary>
        public void SaveAccessToken(string accessToken)
        {
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<AppSetting>("app_settings");
                var setting = new AppSetting { Label = "access_token", Value = accessToken };
                col.Upsert(setting);
            });
        }

        /// <summary>
        /// Saves the user's company logo to disk when the JSON contains one, then replaces the
        /// single user-details row.
        /// </summary>
        public void SaveUserDetails(string userDetailsJson)
        {
            ExecuteWithDatabase(db =>
            {
                // Extract company logo from JSON and save it to file system
                if (!string.IsNullOrEmpty(userDetailsJson))
                {
                    try
                    {
                        // A parse failure is swallowed by the catch below, so malformed JSON still
                        // gets stored as the user details.
                        var doc = JsonDocument.Parse(userDetailsJson);
                        var rootElement = doc.RootElement;
                        
                        // Null means no logo field was found in any of the three places.
                        JsonElement? companyLogoElement = null;
                        
                        // Check root level
                        if (rootElement.TryGetProperty("company_logo", out var rootCompanyLogoElem))
                        {
                            // A root-level field is taken even when it is not a string, which ends
                            // the search; the string check further down then skips saving.
                            companyLogoElement = rootCompanyLogoElem;
                        }
                        // Check data object
                        else if (rootElement.TryGetProperty("data", out var dataElem) && dataElem.ValueKind == JsonValueKind.Object)
                        {
                            // Because of the else-if chain, once a data object exists the user
                            // object is never examined, even when data has no company_logo.
                            if (dataElem.TryGetProperty("company_logo", out var dataCompanyLogoElem))
                            {
                                companyLogoElement = dataCompanyLogoElem;
                            }
                        }
                        // Check user object
                        else if (rootElement.TryGetProperty("user", out var userElem) && userElem.ValueKind == JsonValueKind.Object)
                        {
                            // Reached only when the root has no company_logo and no data object.
                            if (userElem.TryGetProperty("company_logo", out var userCompanyLogoElem))
                            {
                                companyLogoElement = userCompanyLogoElem;
                            }
                        }
                        
                        // Only a non-empty JSON string is passed on; null, numbers and "" leave
                        // any logo already on disk unchanged.
                        if (companyLogoElement.HasValue)
                        {
                            var companyLogoValue = companyLogoElement.Value;
                            // The helper is called while the database lock is held, so its file
                            // write happens inside this operation.
                            if (companyLogoValue.ValueKind == JsonValueKind.String)
                            {
                                var companyLogoBase64 = companyLogoValue.GetString() ?? "";
                                if (companyLogoBase64.Length > 0)
                                {
                                    // Save logo to file system
                                    CompanyLogoHelper.SaveLogoFromBase64(companyLogoBase64);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                
                // DeleteAll followed by Insert at id 1 keeps exactly one user-details row, which
                // GetCurrentUserEmailInternal reads.
                var col = db.GetCollection<UserDetails>("user_details");
                // Clear existing data - only keep one user
                col.DeleteAll();
                
                // Store JSON in LiteDB for backward compatibility (but without CompanyLogoData)
                var userDetails = new UserDetails
                {
                    Id = 1,
                    JsonData = userDetailsJson ?? "",
                    CompanyLogoData = "", // No longer store base64 in database
                    LastUpdated = DateTime.Now
                };
                // A null argument is stored as "", which later reads as no user and no email.
                col.Insert(userDetails);
                
                col.FindById(1); // Verify insertion
            });
        }

        public string GetUserDetails()
        {
            return ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<UserDetails>("user_details");
                var userDetails = col.FindById(1);
                // Returns "" rather than null when no details have been stored.
                return userDetails?.JsonData ?? "";
            });
        }

        /// <summary>
        /// Returns the whole record, or null when none is stored.
        /// </summary>
        public UserDetails? GetUserDetailsObject()
        {
            return ExecuteWithDatabase(db => db.GetCollection<UserDetails>("user_details").FindById(1));
        }

        /// <summary>
        /// Removes the stored user, the logo file and then writes a log line. Afterwards the
        /// current email reads as "", so owner-filtered lists show only rows with no owner, and
        /// showroom data falls under "(unknown user)".
        /// </summary>
        public void ClearUserDetails()
        {
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<UserDetails>("user_details");
                col.DeleteAll();
            });
            // Runs after the database operation has released the lock, so the file helper is not
            // called while the database is open.
            CompanyLogoHelper.DeleteLogo();
            // WriteLog takes the lock itself, which is why it comes after the first operation has
            // finished rather than inside it.
            WriteLog("User details cleared from database.", "Info", "Auth");
        }

        /// <summary>
        /// Public method to get the current user's email from database.
        /// </summary>
        public string GetCurrentUserEmail()
        {
            // Opens the database just to read the email; callers that already hold a db use the
            // internal version.
            return ExecuteWithDatabase(db => GetCurrentUserEmailInternal(db));
        }

        /// <summary>
        /// Uses the same owner filter as GetAllRegistrationPlateTemplates, so the two agree on the
        /// count.
        /// </summary>
        public int CountRegistrationPlateTemplates()
        {
            return ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<RegistrationPlateTemplate>("registration_plate_templates");
                var currentEmail = GetCurrentUserEmailInternal(db);
                return col.FindAll()
                    .Where(t => string.Equals(t.OwnerEmail, currentEmail, StringComparison.OrdinalIgnoreCase))
                    .Count();
            });
        }

        /// <summary>
        /// Replaces only the current user's registration plate templates; rows owned by other
        /// emails are kept.
        /// </summary>
        public void ReplaceAllRegistrationPlateTemplates(List<RegistrationPlateTemplate> newTemplates)
        {
            ExecuteWithDatabase(db =>
            {
                try
                {
                    // Get current user email
                    var currentEmail = GetCurrentUserEmailInternal(db);
                    
                    var col = db.GetCollection<RegistrationPlateTemplate>("registration_plate_templates");
                    
                    // IMPORTANT: Only delete templates belonging to current user, preserve other users' templates
                    var existingUserTemplates = col.FindAll()
                        .Where(t => string.Equals(t.OwnerEmail, currentEmail, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    
                    // Delete only current user's templates
                    foreach (var existingTemplate in existingUserTemplates)
                    {
                        // Deleted one at a time by the ids collected above.
                        col.Delete(existingTemplate.Id);
                    }
                    
                    // Set owner email for new templates
                    foreach (var template in newTemplates)
                    {
                        // Stamped on the caller's objects, overriding whatever owner they arrived
                        // with.
                        template.OwnerEmail = currentEmail;
                    }
                    
                    // Insert new templates from API
                    if (newTemplates.Any())
                    {
                        // Skipped for an empty list, which leaves the current user with no
                        // templates at all.
                        col.InsertBulk(newTemplates);
                    }
                    
                    // Verify the replacement was successful
                    var finalUserTemplateCount = col.FindAll()
                        .Where(t => string.Equals(t.OwnerEmail, currentEmail, StringComparison.OrdinalIgnoreCase))
                        .Count();
                    var totalCount = col.Count();
                }
                catch (Exception)
                {
                    throw;
                }
            });
        }

        // Save the last selected printer for a specific plate position (front or rear)
        public void SetLastSelectedPrinter(string platePosition, ObjectId printerId)
        {
            // The position text is used as given, so "front" and "Front" produce two different
            // keys.
            var key = $"LastPrinter_{platePosition}";
            SetAppSetting(key, printerId.ToString());
        }

        // Get the last selected printer for a specific plate position (front or rear)
        public ObjectId? GetLastSelectedPrinter(string platePosition)
        {
            // Uses the same key format as SetLastSelectedPrinter.
            var key = $"LastPrinter_{platePosition}";
            var value = GetAppSetting(key);
            // Returns null for a position that was never saved.
            if (string.IsNullOrEmpty(value))
                return null;
            
            try
            {
                // The setting holds the ObjectId's string form; text that does not parse as an
                // ObjectId yields null instead of an exception.
                return new ObjectId(value);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Touches the plate_templates collection; any exception propagates to the caller.
        /// </summary>
        public void EnsurePlateTemplatesCollectionExists()
        {
            ExecuteWithDatabase(db =>
            {
                try
                {
                    // Get the collection - this will create it if it doesn't exist
                    var col = db.GetCollection<PlateTemplate>("plate_templates");
                    // Force collection creation by doing an operation
                    var count = col.Count();
                }
                catch (Exception)
                {
                    throw;
                }
            });
        }

        /// <summary>
        /// Returns 0 when no count is stored or the stored text is not an integer.
        /// </summary>
        public int GetPrintCount()
        {
            return ExecuteWithDatabase(db =>
            {
                var setting = db.GetCollection<AppSetting>("app_settings").FindById("print_count");
                // Reads the same "print_count" setting that IncrementPrintCount writes.
                if (setting != null && int.TryParse(setting.Value, out var count))
                    return count;
                return 0;
            });
        }

        /// <summary>
        /// The read and the write happen in one locked call, so two increments within this process
        /// cannot both read the same old value.
        /// </summary>
        public int IncrementPrintCount()
        {
            return ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<AppSetting>("app_settings");
                var setting = col.FindById("print_count");
                // Starts at 1, so a missing or unparseable stored value restarts the count at 1.
                // Example: "41" becomes 42, "abc" becomes 1.
                int count = 1;
                if (setting != null && int.TryParse(setting.Value, out var current))
                {
                    count = current + 1;
                }
                var newSetting = new AppSetting { Label = "print_count", Value = count.ToString() };
                // Returns the value just written.
                col.Upsert(newSetting);
                return count;
            });
        }

        /// <summary>
        /// Overwrites the counter outright, for example when an external total is adopted.
        /// </summary>
        public void SetPrintCount(int count)
        {
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<AppSetting>("app_settings");
                var setting = new AppSetting { Label = "print_count", Value = count.ToString() };
                col.Upsert(setting);
            });
        }

        /// <summary>
        /// One row per print; its timestamp and sync state come from the PrintJob defaults.
        /// </summary>
        public void InsertPrintJob(string? printerName = null)
        {
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<PrintJob>("print_jobs");
                col.Insert(new PrintJob { PrinterName = printerName });
            });
        }

        /// <summary>
        /// Oldest first by PrintedAt, so jobs are reported in the order they were printed.
        /// </summary>
        public List<PrintJob> GetUnsyncedPrintJobs()
        {
            return ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<PrintJob>("print_jobs");
                // Materialized inside the lambda so the list outlives the database handle.
                return col.Find(j => j.IsSynced == false).OrderBy(j => j.PrintedAt).ToList();
            });
        }

        /// <summary>
        /// Ids that no longer exist are skipped without error.
        /// </summary>
        public void MarkPrintJobsSynced(List<ObjectId> jobIds)
        {
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<PrintJob>("print_jobs");
                // Each job is read and updated separately, but all of them within one lock.
                foreach (var id in jobIds)
                {
                    var job = col.FindById(id);
                    if (job != null)
                    {
                        job.IsSynced = true;
                        // Local time, matching the other non-showroom timestamps.
                        job.SyncedAt = DateTime.Now;
                        col.Update(job);
                    }
                }
            });
        }

        // ── Showroom designs (local cache + offline-draft / sync queue) ──
        // One physical .db file serves every workspace; entries are partitioned by
        // OwnerEmail (lowercased, trimmed) so each account sees only its own designs.

        private string ShowroomOwner(LiteDatabase db)
        {
            // Trimmed and lowercased so that " User@X " and "user@x" select the same rows;
            // comparisons below are then exact.
            var owner = GetCurrentUserEmailInternal(db).Trim().ToLowerInvariant();
            // Everything created while no email is stored falls into this shared bucket, and moves
            // to no account once someone signs in.
            return string.IsNullOrEmpty(owner) ? "(unknown user)" : owner;
        }

        /// <summary>Upserts a design into the local cache and marks it pending sync.</summary>
        public void SaveShowroomDesign(ShowroomDocument doc)
        {
            // Creates or updates the design and flags it for the next push.
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<ShowroomDesignRecord>(ShowroomDesignsCollection);
                // EnsureIndex on Guid is repeated on each save; lookups below filter by Guid
                // together with owner.
                col.EnsureIndex(r => r.Guid);
                var owner = ShowroomOwner(db);
                // The key is Guid plus owner, so the same Guid saved under two accounts makes two
                // separate rows.
                var rec = col.FindOne(r => r.Guid == doc.Guid && r.OwnerEmail == owner) ?? new ShowroomDesignRecord { Guid = doc.Guid, OwnerEmail = owner };
                // The caller's document gets the new UTC timestamp before serializing, so the
                // stored JSON and the row's UpdatedAt carry the same value.
                doc.UpdatedAt = DateTime.UtcNow;
                rec.Name = doc.Name;
                rec.WidthMm = doc.WidthMm;
                rec.HeightMm = doc.HeightMm;
                // The full document is kept as JSON; Name and size are copied out separately for
                // the summary list.
                rec.Json = doc.ToJson();
                rec.UpdatedAt = doc.UpdatedAt;
                // Saving a design that had been soft-deleted brings it back.
                rec.Deleted = false;
                // Stays true until MarkShowroomDesignSynced confirms a push of this exact
                // timestamp.
                rec.NeedsSync = true;
                col.Upsert(rec);
            });
        }

        /// <summary>
        /// Lists the current owner's live designs, most recently updated first.
        /// </summary>
        public List<ShowroomDesignSummary> GetShowroomDesigns()
        {
            return ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<ShowroomDesignRecord>(ShowroomDesignsCollection);
                var owner = ShowroomOwner(db);
                // Soft-deleted rows are filtered out here but still appear in
                // GetShowroomSyncRecords.
                return col.Find(r => r.OwnerEmail == owner && !r.Deleted).OrderByDescending(r => r.UpdatedAt)
                    .Select(r => new ShowroomDesignSummary(r.Guid, r.Name, r.WidthMm, r.HeightMm, r.UpdatedAt)).ToList();
            });
        }

        /// <summary>
        /// Returns null for an unknown or soft-deleted guid.
        /// </summary>
        public ShowroomDocument? LoadShowroomDesign(string guid)
        {
            var json = ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<ShowroomDesignRecord>(ShowroomDesignsCollection);
                var owner = ShowroomOwner(db);
                // Only the Json field leaves the locked call; parsing happens after the database
                // has been closed.
                return col.FindOne(r => r.Guid == guid && r.OwnerEmail == owner && !r.Deleted)?.Json;
            });
            if (string.IsNullOrEmpty(json)) return null;
            // Only a JsonException is turned into null; any other exception from parsing
            // propagates.
            try { return ShowroomDocument.FromJson(json); } catch (JsonException) { return null; }
        }

        /// <summary>
        /// A soft delete: the row stays, so the pending deletion can be pushed by the sync.
        /// </summary>
        public void DeleteShowroomDesign(string guid)
        {
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<ShowroomDesignRecord>(ShowroomDesignsCollection);
                var owner = ShowroomOwner(db);
                var rec = col.FindOne(r => r.Guid == guid && r.OwnerEmail == owner);
                if (rec == null) return;
                // A guid that is not found returns above without change.
                rec.Deleted = true;
                rec.NeedsSync = true;
                rec.UpdatedAt = DateTime.UtcNow;
                col.Update(rec);
            });
        }

        /// <summary>
        /// Stored per printer id as the text "true" or "false"; a missing setting reads as not
        /// mirrored.
        /// </summary>
        public bool GetShowroomPrintMirrored(ObjectId printerId)
            => string.Equals(GetAppSetting($"showroom_print_mirrored_{printerId}"), "true", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Uses the same key format as the getter, built from the printer id's string form.
        /// </summary>
        public void SetShowroomPrintMirrored(ObjectId printerId, bool mirrored)
            => SetAppSetting($"showroom_print_mirrored_{printerId}", mirrored ? "true" : "false");

        /// <summary>
        /// Calibration for printing a showroom design: the printer's settings for the
        /// design's linked plate template when there is one, otherwise the first
        /// same-size plate template (catalogue before custom) that has saved settings.
        /// </summary>
        public PrinterPlateSettings? GetShowroomPrintCalibration(ObjectId printerId, ShowroomDocument doc)
        {
            // Each lookup below opens the database on its own; the method as a whole does not run
            // under one lock.
            if (doc.PlateTemplateId is int linkedId)
            {
                var linked = GetPrinterPlateSettings(printerId, linkedId);
                if (linked != null) return linked;
            }

            // Design sizes are rounded half away from zero to whole millimetres to match template
            // sizes. Example: 520.5 by 111.4 becomes 521 by 111.
            int width = (int)Math.Round(doc.WidthMm, MidpointRounding.AwayFromZero);
            int height = (int)Math.Round(doc.HeightMm, MidpointRounding.AwayFromZero);
            // Only templates visible to the current user are candidates, catalogue ones plus their
            // own custom ones.
            var sameSize = GetAllPlateTemplates()
                .Where(t => t.WidthMm == width && t.HeightMm == height)
                .OrderBy(t => t.IsCustom); // prefer catalogue templates, then custom copies
            // OrderBy on a bool puts false first, so catalogue templates (IsCustom false) are
            // tried before custom copies of the same size.
            foreach (var template in sameSize)
            {
                var settings = GetPrinterPlateSettings(printerId, template.Id);
                if (settings != null) return settings;
            }
            // Null means neither the linked template nor any same-size template has calibration
            // for this printer.
            return null;
        }

        /// <summary>
        /// Every design in the current workspace, pending and deleted rows included.
        /// </summary>
        public List<ShowroomDesignRecord> GetShowroomSyncRecords()
        {
            // Includes soft-deleted rows and rows already synced, so the sync can compare every
            // local row with the server.
            return ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<ShowroomDesignRecord>(ShowroomDesignsCollection);
                var owner = ShowroomOwner(db);
                return col.Find(r => r.OwnerEmail == owner).ToList();
            });
        }

        /// <summary>
        /// Counts rows flagged for a push, deletions included.
        /// </summary>
        public int CountShowroomDesignsNeedingSync()
        {
            return ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<ShowroomDesignRecord>(ShowroomDesignsCollection);
                var owner = ShowroomOwner(db);
                return col.Count(r => r.OwnerEmail == owner && r.NeedsSync);
            });
        }

        /// <summary>
        /// Records a successful server sync: adopt the server timestamp, clear the
        /// pending flag — but only when the local row hasn't been edited since the
        /// pushed snapshot, so an in-flight edit keeps its pending flag.
        /// </summary>
        public bool MarkShowroomDesignSynced(string guid, DateTime serverUpdatedAtUtc, DateTime syncedUpdatedAt)
        {
            // Returns false, and changes nothing, when the row is gone or has changed since the
            // pushed snapshot.
            return ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<ShowroomDesignRecord>(ShowroomDesignsCollection);
                var owner = ShowroomOwner(db);
                var rec = col.FindOne(r => r.Guid == guid && r.OwnerEmail == owner);
                // Example: a push sent the row with UpdatedAt T1, then the user saved again and
                // the row now holds T2. Comparing T2 with T1 fails, so NeedsSync stays true and
                // the newer edit is pushed next time.
                if (rec == null || ShowroomTime.Compare(rec.UpdatedAt, syncedUpdatedAt) != 0) return false;
                rec.NeedsSync = false;
                // The server's timestamp replaces the local one, so later pulls compare against
                // the value the server reported.
                rec.UpdatedAt = serverUpdatedAtUtc;
                col.Update(rec);
                return true;
            });
        }

        /// <summary>
        /// Stores a design delivered by a server pull. An existing local row is only
        /// overwritten when its timestamp still matches the expected one; returns
        /// false when the local copy should win.
        /// </summary>
        public bool SaveShowroomDesignFromServer(ShowroomDocument doc, DateTime serverUpdatedAtUtc, DateTime? expectedLocalUpdatedAt)
        {
            // Returns false when the local copy should be kept, true when the server copy was
            // stored.
            return ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<ShowroomDesignRecord>(ShowroomDesignsCollection);
                col.EnsureIndex(r => r.Guid);
                var owner = ShowroomOwner(db);
                var existing = col.FindOne(r => r.Guid == doc.Guid && r.OwnerEmail == owner);
                // With an existing row, a null expected timestamp always keeps the local copy;
                // otherwise the row is overwritten only when its UpdatedAt still equals the
                // expected value. A guid with no local row is always inserted.
                if (existing != null
                    && (!expectedLocalUpdatedAt.HasValue || ShowroomTime.Compare(existing.UpdatedAt, expectedLocalUpdatedAt.Value) != 0))
                    return false; // edited locally since the last pull: local copy wins

                // The existing row is reused so its id is kept when it is overwritten.
                var rec = existing ?? new ShowroomDesignRecord { Guid = doc.Guid, OwnerEmail = owner };
                // The server timestamp goes into the document before serializing, keeping the JSON
                // and the row in step.
                doc.UpdatedAt = serverUpdatedAtUtc;
                rec.Name = doc.Name;
                rec.WidthMm = doc.WidthMm;
                rec.HeightMm = doc.HeightMm;
                rec.Json = doc.ToJson();
                rec.UpdatedAt = serverUpdatedAtUtc;
                rec.Deleted = false;
                // Not flagged for push, since this content already came from the server.
                rec.NeedsSync = false;
                col.Upsert(rec);
                return true;
            });
        }

        /// <summary>Hard-removes a record (used when the server reports a design deleted remotely).</summary>
        public void RemoveShowroomDesign(string guid)
        {
            // Removes the row outright, with no soft-delete marker and no pending sync.
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<ShowroomDesignRecord>(ShowroomDesignsCollection);
                var owner = ShowroomOwner(db);
                // Limited to the current owner; the same guid under another account is untouched.
                col.DeleteMany(r => r.Guid == guid && r.OwnerEmail == owner);
            });
        }

        /// <summary>Stores/overwrites an auto-saved draft of an unsaved design.</summary>
        public void SaveShowroomDraft(ShowroomDocument doc)
        {
            // Drafts have no sync flags and are kept only locally.
            ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<ShowroomDraftRecord>(ShowroomDraftsCollection);
                var owner = ShowroomOwner(db);
                // Guid plus owner identifies a draft, so saving again replaces the earlier draft
                // for that design.
                var rec = col.FindOne(r => r.Guid == doc.Guid && r.OwnerEmail == owner) ?? new ShowroomDraftRecord { Guid = doc.Guid, OwnerEmail = owner };
                rec.Name = doc.Name;
                rec.Json = doc.ToJson();
                // UTC, like the design timestamps.
                rec.SavedAt = DateTime.UtcNow;
                col.Upsert(rec);
            });
        }

        /// <summary>
        /// Newest draft first, for the current owner only.
        /// </summary>
        public List<ShowroomDraftSummary> GetShowroomDrafts()
        {
            return ExecuteWithDatabase(db =>
            {
                var owner = ShowroomOwner(db);
                // Materialized into summaries before the database closes.
                return db.GetCollection<ShowroomDraftRecord>(ShowroomDraftsCollection).Find(r => r.OwnerEmail == owner)
                    .OrderByDescending(r => r.SavedAt).Select(r => new ShowroomDraftSummary(r.Guid, r.Name, r.SavedAt))
                    .ToList();
            });
        }

        /// <summary>
        /// Returns null for an unknown guid, an empty Json, or JSON that fails with a
        /// JsonException.
        /// </summary>
        public ShowroomDocument? LoadShowroomDraft(string guid)
        {
            var json = ExecuteWithDatabase(db =>
            {
                var owner = ShowroomOwner(db);
                return db.GetCollection<ShowroomDraftRecord>(ShowroomDraftsCollection).FindOne(r => r.Guid == guid && r.OwnerEmail == owner)?.Json;
            });
            // Parsing runs after the locked call, as in LoadShowroomDesign.
            if (string.IsNullOrEmpty(json)) return null;
            try { return ShowroomDocument.FromJson(json); } catch (JsonException) { return null; }
        }

        /// <summary>
        /// Removes the current owner's draft for this guid; nothing happens if there is none.
        /// </summary>
        public void DeleteShowroomDraft(string guid)
            => ExecuteWithDatabase(db =>
            {
                var owner = ShowroomOwner(db);
                db.GetCollection<ShowroomDraftRecord>(ShowroomDraftsCollection).DeleteMany(r => r.Guid == guid && r.OwnerEmail == owner);
            });

        /// <summary>
        /// Images are looked up by hash with no owner filter, so one stored copy serves every
        /// account.
        /// </summary>
        public ShowroomImageRecord? GetShowroomImage(string hash) => ExecuteWithDatabase(db => db.GetCollection<ShowroomImageRecord>(ShowroomImagesCollection).FindById(hash));

        /// <summary>
        /// Stores an image only when its hash is new.
        /// </summary>
        public void SaveShowroomImage(ShowroomImageRecord image)
            => ExecuteWithDatabase(db =>
            {
                var col = db.GetCollection<ShowroomImageRecord>(ShowroomImagesCollection);
                // When the hash already exists the passed record is ignored, so the first stored
                // content for a hash is kept.
                if (col.FindById(image.Hash) == null) col.Insert(image); // dedup
            });
    }
}
