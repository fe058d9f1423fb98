/*
 * Moves plate-template and print-count data between the local database and a remote HTTP API,
 * using a bearer token stored as the access_token app setting. Each public method checks the base
 * URL and the token, sets the shared client's Authorization header, sends one request, and turns
 * the outcome into a result object instead of throwing; network failures, timeouts, cancellation
 * and error statuses each map to their own message. The template sync and the two template fetches
 * hand the response to a matching Process method, and the fetches parse each array element with a
 * per-item parser, so one bad element is logged and skipped. A 401 from any of the three template
 * calls deletes the stored token. The template calls write progress and failures to the database
 * log, while the print-count sync logs nothing.
 */
using Microsoft.Extensions.Configuration;
using BRIREREL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BRIREREL.Services
{
    /// <summary>
    /// Service for communicating with the external API
    /// </summary>
    public class ApiService : IDisposable
    {
        /// <summary>
        /// One client per service instance, reused for every call. Each public method overwrites
        /// its default Authorization header just before sending, so a request carries whatever
        /// token was read from the database at that moment.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Read once in the constructor, only to get the base URL.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Source of the access token and of the local templates that the sync uploads, sink for
        /// log entries, and the place a rejected token is deleted from.
        /// </summary>
        private readonly DatabaseService _db;
        /// <summary>
        /// Endpoint paths begin with '/' and are appended by plain string concatenation, so a base
        /// ending in '/' plus '/api/print-count' gives '//api/print-count'.
        /// </summary>
        private readonly string _apiUrl;

        /// <summary>
        /// Reads the static App.Configuration, so the application configuration must be in place
        /// before an instance is built.
        /// </summary>
        public ApiService()
        {
            _configuration = App.Configuration;
            // Each service instance creates its own DatabaseService.
            _db = new DatabaseService();

            // The ?? fallback replaces only a missing (null) setting. A setting that is present
            // but empty stays empty, and every public method then returns 'API URL not configured'
            // without sending anything.
            _apiUrl = _configuration["ApiSettings:BaseUrl"] ?? "https://portal.vendor.example";

            _httpClient = new HttpClient();
            // Has to run before the first request, because HttpClient refuses changes to Timeout
            // once it has started sending.
            ConfigureHttpClient();
        }

        /// <summary>
        /// Configures the HttpClient with default headers and settings
        /// </summary>
        private void ConfigureHttpClient()
        {
            // Clearing first leaves a single Accept value, application/json, on every request.
            _httpClient.DefaultRequestHeaders.Accept.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The limit covers the whole request, including buffering the response body. When it
            // expires, HttpClient raises TaskCanceledException, which each public method's
            // cancellation catch reports as a timeout unless the caller's own token was cancelled.
            _httpClient.Timeout = TimeSpan.FromSeconds(15); // 15 second timeout
        }


        /// <summary>
        /// Syncs plate templates to the external API - replaces ALL existing templates
        /// </summary>
        public async Task<PlateTemplateSyncResult> SyncPlateTemplatesAsync(CancellationToken cancellationToken = default)
        {
            // Errors raised inside this try, including those from ProcessSyncResponse, which runs
            // inside it, come back as a PlateTemplateSyncResult with IsSuccess false rather than
            // as exceptions.
            try
            {
                // When both the URL and the token are missing, this message wins because it is
                // checked first.
                if (string.IsNullOrEmpty(_apiUrl))
                {
                    return new PlateTemplateSyncResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "API URL not configured"
                    };
                }

                // Get access token from database
                var accessToken = _db.GetAppSetting("access_token");
                // A null or empty token returns without any network traffic or log entry. The 401
                // branches in this class delete the setting, so after one rejected call, later
                // calls stop here until a new token is stored.
                if (string.IsNullOrEmpty(accessToken))
                {
                    return new PlateTemplateSyncResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "No access token available. Please log in again."
                    };
                }

                // Get all local templates - no start date, we want to replace ALL server templates
                var localTemplates = _db.GetAllRegistrationPlateTemplates();
                
                // Every local template is mapped through ConvertTemplateToApiFormat; with none
                // stored, the body is {"templates":[]}.
                var templatesData = new
                {
                    templates = localTemplates.Select(template => ConvertTemplateToApiFormat(template)).ToList()
                };

                // CamelCase only lowercases the first letter of a name, so the snake_case keys
                // from ConvertTemplateToApiFormat are sent unchanged and 'templates' stays
                // 'templates'. Default options also write null members, so an empty dealer name or
                // postcode is sent as JSON null rather than left out.
                var json = JsonSerializer.Serialize(templatesData, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    WriteIndented = false
                });

                // Set authorization header
                _httpClient.DefaultRequestHeaders.Authorization = 
                    new AuthenticationHeaderValue("Bearer", accessToken);

                // The body is sent with a UTF-8 charset, the same media type the client asks for
                // in its Accept header.
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var endpoint = "/api/plate-templates/sync";
                var fullUrl = $"{_apiUrl}{endpoint}";

                // Logged before sending, so the log records the attempt even if the request then
                // fails.
                _db.WriteLog($"Starting full template sync - sending {localTemplates.Count} templates to replace all server templates", "Info", "ApiService");

                // A single POST with no retry. Both the caller's token and the client's 15-second
                // timeout can stop it, and either one arrives as TaskCanceledException in the
                // catch below.
                var response = await _httpClient.PostAsync(fullUrl, content, cancellationToken);
                // The number of templates sent is passed on, so the handler can use it as
                // CreatedCount when the server reports no created figure.
                return await ProcessSyncResponse(response, localTemplates.Count);
            }
            catch (NetworkInformationException netEx)
            {
                // Network failures are logged as warnings, not errors, and the caller gets a fixed
                // message instead of the exception text.
                _db.WriteLog($"Network information error during sync: {netEx.Message}", "Warning", "ApiService");
                return new PlateTemplateSyncResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Network connectivity issue - no internet connection available"
                };
            }
            catch (SocketException socketEx)
            {
                // A SocketException lands here only when it is thrown unwrapped. One wrapped
                // inside an HttpRequestException goes to the next clause, because catch matches on
                // the outer type.
                _db.WriteLog($"Socket error during sync: {socketEx.Message}", "Warning", "ApiService");
                return new PlateTemplateSyncResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Network connectivity issue - connection failed"
                };
            }
            catch (HttpRequestException httpEx)
            {
                // The log keeps the raw exception text even when the caller is shown a generic
                // message.
                _db.WriteLog($"HTTP request error during sync: {httpEx.Message}", "Warning", "ApiService");
                // Check for common network-related HTTP errors
                var errorMessage = httpEx.Message.ToLower();
                // Matching is done on the lowercased message, so 'No such host is known.' becomes
                // 'no such host is known.', hits the second phrase and gives the 'unable to reach
                // server' message. Any other text is passed through below with a 'Network error:'
                // prefix.
                if (errorMessage.Contains("name resolution failed") ||
                    errorMessage.Contains("no such host") ||
                    errorMessage.Contains("network is unreachable") ||
                    errorMessage.Contains("connection refused"))
                {
                    return new PlateTemplateSyncResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Network connectivity issue - unable to reach server"
                    };
                }
                return new PlateTemplateSyncResult
                {
                    IsSuccess = false,
                    ErrorMessage = $"Network error: {httpEx.Message}"
                };
            }
            catch (TaskCanceledException timeoutEx)
            {
                // Only when the exception carries the caller's token and the caller has actually
                // asked to cancel is this reported as cancellation. With the default token,
                // IsCancellationRequested is false, so every TaskCanceledException, the client's
                // own timeout included, is reported as a timeout.
                if (timeoutEx.CancellationToken == cancellationToken && cancellationToken.IsCancellationRequested)
                {
                    _db.WriteLog("Template sync was cancelled", "Info", "ApiService");
                    return new PlateTemplateSyncResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Sync operation was cancelled"
                    };
                }
                // Logged at warning level, the same as the other network failures.
                _db.WriteLog("Template sync timed out", "Warning", "ApiService");
                return new PlateTemplateSyncResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Network timeout - connection too slow or unreachable"
                };
            }
            catch (Exception ex)
            {
                // Must stay after the specific clauses, since C# rejects a specific catch placed
                // after a general one. It also receives non-JSON exceptions from
                // ProcessSyncResponse, such as the InvalidOperationException thrown when a
                // response field has the wrong JSON type.
                _db.WriteLog($"Unexpected error during full template sync: {ex.Message}", "Error", "ApiService");
                return new PlateTemplateSyncResult
                {
                    IsSuccess = false,
                    ErrorMessage = $"Unexpected error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Converts a RegistrationPlateTemplate to API format
        /// </summary>
        private object ConvertTemplateToApiFormat(RegistrationPlateTemplate template)
        {
            // Uses the same snake_case keys that ParseTemplateFromJson reads, so a template can be
            // fetched and synced back, with these differences. Font sizes are cast to int,
            // truncating toward zero, so 12.7 is sent as 12. Template ids are sent as strings,
            // which ParsePlateTemplateId expects on the way back, and the Guid goes in its default
            // hyphenated form. A null name becomes "", and null colours, fonts and flag positions
            // become '#000000', 'Arial' and 'Both', the same fallbacks the parser applies to JSON
            // null.
            return new
            {
                guid = template.Guid.ToString(),
                name = template.Name ?? "",
                dealer_name = string.IsNullOrEmpty(template.DealerName) ? null : template.DealerName,
                postcode = string.IsNullOrEmpty(template.Postcode) ? null : template.Postcode,
                postcode_two_lines = template.PostCodeTwoLines,
                front_has_border = template.FrontHasBorder,
                front_border_thickness = template.FrontBorderThickness,
                front_border_colour = template.FrontBorderColour ?? "#000000",
                front_has_flag = template.FrontHasFlag,
                front_flag_position = template.FrontFlagPosition ?? "Both",
                front_plate_template_id = template.FrontPlateTemplateId.ToString(),
                front_dealer_name_font_name = template.FrontDealerNameFontName ?? "Arial",
                front_dealer_name_font_size = (int)template.FrontDealerNameFontSize,
                front_dealer_name_font_bold = template.FrontDealerNameFontBold,
                front_dealer_name_font_italic = template.FrontDealerNameFontItalic,
                front_dealer_name_colour = template.FrontDealerNameColour ?? "#000000",
                front_dealer_y_position = template.FrontDealerYPosition,
                front_post_code_font_name = template.FrontPostCodeFontName ?? "Arial",
                front_post_code_font_size = (int)template.FrontPostCodeFontSize,
                front_post_code_font_bold = template.FrontPostCodeFontBold,
                front_post_code_font_italic = template.FrontPostCodeFontItalic,
                front_post_code_colour = template.FrontPostCodeColour ?? "#000000",
                front_post_code_y_position = template.FrontPostCodeYPosition,
                rear_has_border = template.RearHasBorder,
                rear_border_thickness = template.RearBorderThickness,
                rear_border_colour = template.RearBorderColour ?? "#000000",
                rear_has_flag = template.RearHasFlag,
                rear_flag_position = template.RearFlagPosition ?? "Both",
                rear_plate_template_id = template.RearPlateTemplateId.ToString(),
                rear_dealer_name_font_name = template.RearDealerNameFontName ?? "Arial",
                rear_dealer_name_font_size = (int)template.RearDealerNameFontSize,
                rear_dealer_name_font_bold = template.RearDealerNameFontBold,
                rear_dealer_name_font_italic = template.RearDealerNameFontItalic,
                rear_dealer_name_colour = template.RearDealerNameColour ?? "#000000",
                rear_dealer_y_position = template.RearDealerYPosition,
                rear_post_code_font_name = template.RearPostCodeFontName ?? "Arial",
                rear_post_code_font_size = (int)template.RearPostCodeFontSize,
                rear_post_code_font_bold = template.RearPostCodeFontBold,
                rear_post_code_font_italic = template.RearPostCodeFontItalic,
                rear_post_code_colour = template.RearPostCodeColour ?? "#000000",
                rear_post_code_y_position = template.RearPostCodeYPosition
            };
        }

        /// <summary>
        /// Processes the HTTP response from the sync endpoint
        /// </summary>
        private async Task<PlateTemplateSyncResult> ProcessSyncResponse(HttpResponseMessage response, int totalTemplatesCount)
        {
            // Read before the status check so the body can be logged or returned on failure as
            // well as parsed on success.
            var responseContent = await response.Content.ReadAsStringAsync();

            // Any 2xx status counts as success.
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    // An empty or non-JSON body throws JsonException here and yields 'Invalid
                    // response format from server'. A body that parses but is not an object makes
                    // TryGetProperty throw InvalidOperationException, which this method does not
                    // catch, so it surfaces in the caller's general catch as 'Unexpected error'.
                    var jsonResponse = JsonSerializer.Deserialize<JsonElement>(responseContent);
                    // Each field falls back when absent: Message to 'Full sync completed',
                    // CreatedCount to the number sent, SkippedCount to 0. For example, sending 12
                    // templates and getting back {"skipped":2} gives CreatedCount 12 and
                    // SkippedCount 2. Property names are matched case-sensitively, and a field of
                    // the wrong type, such as "created":"12", throws instead of falling back.
                    var syncResult = new PlateTemplateSyncResult
                    {
                        IsSuccess = true,
                        Message = jsonResponse.TryGetProperty("message", out var msg)
                            ? msg.GetString()
                            : "Full sync completed",
                        CreatedCount = jsonResponse.TryGetProperty("created", out var created)
                            ? created.GetInt32()
                            : totalTemplatesCount,
                        SkippedCount = jsonResponse.TryGetProperty("skipped", out var skipped)
                            ? skipped.GetInt32()
                            : 0
                    };

                    // If server returns the created templates, update them
                    if (jsonResponse.TryGetProperty("templates", out var templatesArray) ||
                        jsonResponse.TryGetProperty("created_templates", out templatesArray))
                    {
                        // 'templates' is tried first, and 'created_templates' only when it is
                        // absent. Entries with no guid, a null guid or an empty one are dropped,
                        // so [{"guid":"a"},{},{"guid":""}] gives ["a"]. A non-array value makes
                        // EnumerateArray throw, and a non-string guid makes GetString throw.
                        var createdGuids = templatesArray.EnumerateArray()
                            .Select(t => t.TryGetProperty("guid", out var guid) ? guid.GetString() : "")
                            .Where(g => !string.IsNullOrEmpty(g))
                            .ToList();

                        // CreatedTemplates stays unset when neither property is present.
                        syncResult.CreatedTemplates = createdGuids;
                    }

                    // Handle the replaced_count field for full sync
                    if (jsonResponse.TryGetProperty("replaced_count", out var replacedCount))
                    {
                        // replaced_count only changes the wording of the log entry; it is not
                        // copied into the result.
                        _db.WriteLog($"Full template sync successful: replaced {replacedCount.GetInt32()} server templates with {totalTemplatesCount} local templates",
                            "Info", "ApiService");
                    }
                    else
                    {
                        _db.WriteLog($"Full template sync successful: sent {totalTemplatesCount} templates to replace all server templates",
                            "Info", "ApiService");
                    }

                    return syncResult;
                }
                catch (JsonException ex)
                {
                    // Only the parser's message is logged; the caller gets fixed text without it.
                    _db.WriteLog($"Failed to parse full sync response: {ex.Message}", "Error", "ApiService");
                    return new PlateTemplateSyncResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Invalid response format from server"
                    };
                }
            }
            else
            {
                // Check for authentication errors
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // A 401 clears the stored token, so later calls stop at the token check
                    // instead of sending a token the server has refused. RequiresReauthentication
                    // tells the caller to ask for a new login.
                    _db.WriteLog($"Full template sync failed: Unauthorized (401)", "Warning", "ApiService");
                    
                    // Clear the access token since it's invalid
                    _db.DeleteAppSetting("access_token");
                    
                    return new PlateTemplateSyncResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Authentication failed. Please log in again.",
                        RequiresReauthentication = true
                    };
                }
                
                // A 422 is treated as a validation failure rather than a generic server error.
                if (response.StatusCode == System.Net.HttpStatusCode.UnprocessableEntity)
                {
                    // The whole body is logged here and also returned in ValidationErrors.
                    _db.WriteLog($"Full template sync validation errors: {responseContent}", "Error", "ApiService");
                    
                    // Try to parse validation errors for better error messaging
                    var errorMessage = "Validation errors occurred during full sync";
                    // Parsing is best effort. A body that is not JSON, is not an object, or has a
                    // non-string message is swallowed by the empty catch, and the default text
                    // stays. A JSON null message also keeps the default, through the ?? fallback.
                    try 
                    {
                        var jsonResponse = JsonSerializer.Deserialize<JsonElement>(responseContent);
                        if (jsonResponse.TryGetProperty("message", out var msgElement))
                        {
                            errorMessage = msgElement.GetString() ?? errorMessage;
                        }
                    }
                    catch { }
                    
                    return new PlateTemplateSyncResult
                    {
                        IsSuccess = false,
                        ErrorMessage = errorMessage,
                        ValidationErrors = responseContent
                    };
                }

                // Every other non-success status, 5xx included, lands here. The log carries the
                // body, while the caller sees the numeric code and reason phrase, for example
                // 'Server error (500): Internal Server Error'.
                _db.WriteLog($"Full template sync failed with status {(int)response.StatusCode}: {responseContent}", "Error", "ApiService");

                return new PlateTemplateSyncResult
                {
                    IsSuccess = false,
                    ErrorMessage = $"Server error ({(int)response.StatusCode}): {response.ReasonPhrase}"
                };
            }
        }

        /// <summary>
        /// Fetches all plate templates from the external API
        /// </summary>
        public async Task<FetchTemplatesResult> FetchPlateTemplatesAsync(CancellationToken cancellationToken = default)
        {
            // Follows the same guard, header and catch pattern as SyncPlateTemplatesAsync, but
            // sends a GET with no body and maps into FetchTemplatesResult. The messages are the
            // same apart from 'Fetch operation was cancelled'.
            try
            {
                if (string.IsNullOrEmpty(_apiUrl))
                {
                    return new FetchTemplatesResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "API URL not configured"
                    };
                }

                // Get access token from database
                var accessToken = _db.GetAppSetting("access_token");
                if (string.IsNullOrEmpty(accessToken))
                {
                    return new FetchTemplatesResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "No access token available. Please log in again."
                    };
                }

                // Set authorization header
                _httpClient.DefaultRequestHeaders.Authorization = 
                    new AuthenticationHeaderValue("Bearer", accessToken);

                var endpoint = "/api/plate-templates";
                var fullUrl = $"{_apiUrl}{endpoint}";

                _db.WriteLog($"Starting template fetch from server on startup", "Info", "ApiService");

                // Response handling, including removal of the token on a 401, happens in
                // ProcessFetchResponse; exceptions it lets through are caught by the clauses
                // below.
                var response = await _httpClient.GetAsync(fullUrl, cancellationToken);
                return await ProcessFetchResponse(response);
            }
            catch (NetworkInformationException netEx)
            {
                // The first of the fixed network messages, matching those of the sync path word
                // for word.
                _db.WriteLog($"Network information error during template fetch: {netEx.Message}", "Warning", "ApiService");
                return new FetchTemplatesResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Network connectivity issue - no internet connection available"
                };
            }
            catch (SocketException socketEx)
            {
                _db.WriteLog($"Socket error during template fetch: {socketEx.Message}", "Warning", "ApiService");
                return new FetchTemplatesResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Network connectivity issue - connection failed"
                };
            }
            catch (HttpRequestException httpEx)
            {
                _db.WriteLog($"HTTP request error during template fetch: {httpEx.Message}", "Warning", "ApiService");
                // Check for common network-related HTTP errors
                var errorMessage = httpEx.Message.ToLower();
                // The same four phrases are checked in each of the three template methods, so all
                // three report a given failure with the same text.
                if (errorMessage.Contains("name resolution failed") ||
                    errorMessage.Contains("no such host") ||
                    errorMessage.Contains("network is unreachable") ||
                    errorMessage.Contains("connection refused"))
                {
                    return new FetchTemplatesResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Network connectivity issue - unable to reach server"
                    };
                }
                return new FetchTemplatesResult
                {
                    IsSuccess = false,
                    ErrorMessage = $"Network error: {httpEx.Message}"
                };
            }
            catch (TaskCanceledException timeoutEx)
            {
                // Same rule as the sync path: only a cancelled caller token counts as
                // cancellation. Anything else, the client timeout included, is reported as a
                // timeout.
                if (timeoutEx.CancellationToken == cancellationToken && cancellationToken.IsCancellationRequested)
                {
                    _db.WriteLog($"Template fetch was cancelled", "Info", "ApiService");
                    return new FetchTemplatesResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Fetch operation was cancelled"
                    };
                }
                _db.WriteLog($"Template fetch timed out", "Warning", "ApiService");
                return new FetchTemplatesResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Network timeout - connection too slow or unreachable"
                };
            }
            catch (Exception ex)
            {
                // Catches whatever the clauses above miss and returns its message to the caller
                // with an 'Unexpected error:' prefix.
                _db.WriteLog($"Unexpected error during template fetch: {ex.Message}", "Error", "ApiService");
                return new FetchTemplatesResult
                {
                    IsSuccess = false,
                    ErrorMessage = $"Unexpected error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Fetches all physical plate templates from the external API
        /// </summary>
        public async Task<FetchPhysicalPlatesResult> FetchPhysicalPlateTemplatesAsync(CancellationToken cancellationToken = default)
        {
            // Same guards, header handling and error mapping as FetchPlateTemplatesAsync, but
            // against a different endpoint, with the result type FetchPhysicalPlatesResult and
            // parsing done by ProcessFetchPhysicalPlatesResponse.
            try
            {
                if (string.IsNullOrEmpty(_apiUrl))
                {
                    return new FetchPhysicalPlatesResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "API URL not configured"
                    };
                }

                // Get access token from database
                var accessToken = _db.GetAppSetting("access_token");
                if (string.IsNullOrEmpty(accessToken))
                {
                    return new FetchPhysicalPlatesResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "No access token available. Please log in again."
                    };
                }

                // Set authorization header
                _httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessToken);

                var endpoint = "/api/fetchplates";
                var fullUrl = $"{_apiUrl}{endpoint}";

                _db.WriteLog($"Starting physical plate templates fetch from server", "Info", "ApiService");

                var response = await _httpClient.GetAsync(fullUrl, cancellationToken);
                // For this endpoint the server must answer with a bare JSON array.
                return await ProcessFetchPhysicalPlatesResponse(response);
            }
            catch (NetworkInformationException netEx)
            {
                _db.WriteLog($"Network information error during physical plate fetch: {netEx.Message}", "Warning", "ApiService");
                return new FetchPhysicalPlatesResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Network connectivity issue - no internet connection available"
                };
            }
            catch (SocketException socketEx)
            {
                _db.WriteLog($"Socket error during physical plate fetch: {socketEx.Message}", "Warning", "ApiService");
                return new FetchPhysicalPlatesResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Network connectivity issue - connection failed"
                };
            }
            catch (HttpRequestException httpEx)
            {
                _db.WriteLog($"HTTP request error during physical plate fetch: {httpEx.Message}", "Warning", "ApiService");
                // Check for common network-related HTTP errors
                var errorMessage = httpEx.Message.ToLower();
                if (errorMessage.Contains("name resolution failed") ||
                    errorMessage.Contains("no such host") ||
                    errorMessage.Contains("network is unreachable") ||
                    errorMessage.Contains("connection refused"))
                {
                    return new FetchPhysicalPlatesResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Network connectivity issue - unable to reach server"
                    };
                }
                return new FetchPhysicalPlatesResult
                {
                    IsSuccess = false,
                    ErrorMessage = $"Network error: {httpEx.Message}"
                };
            }
            catch (TaskCanceledException timeoutEx)
            {
                // The cancellation text is the same as for the registration-template fetch, so a
                // caller running both cannot tell which one was cancelled from the message alone.
                if (timeoutEx.CancellationToken == cancellationToken && cancellationToken.IsCancellationRequested)
                {
                    _db.WriteLog($"Physical plate fetch was cancelled", "Info", "ApiService");
                    return new FetchPhysicalPlatesResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Fetch operation was cancelled"
                    };
                }
                _db.WriteLog($"Physical plate fetch timed out", "Warning", "ApiService");
                return new FetchPhysicalPlatesResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Network timeout - connection too slow or unreachable"
                };
            }
            catch (Exception ex)
            {
                _db.WriteLog($"Unexpected error during physical plate fetch: {ex.Message}", "Error", "ApiService");
                return new FetchPhysicalPlatesResult
                {
                    IsSuccess = false,
                    ErrorMessage = $"Unexpected error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Processes the HTTP response from the fetchplates endpoint
        /// </summary>
        private async Task<FetchPhysicalPlatesResult> ProcessFetchPhysicalPlatesResponse(HttpResponseMessage response)
        {
            // Read first so the body can go into the failure log.
            var responseContent = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                try
                {
                    // An empty or malformed body throws JsonException and becomes a failure whose
                    // message includes the parser's text.
                    var jsonResponse = JsonSerializer.Deserialize<JsonElement>(responseContent);
                    // PlateTemplates starts as an empty list, so a reply of [] gives success with
                    // zero templates rather than a null list.
                    var result = new FetchPhysicalPlatesResult
                    {
                        IsSuccess = true,
                        PlateTemplates = new List<PlateTemplate>()
                    };

                    // Handle the direct array response format
                    if (jsonResponse.ValueKind == JsonValueKind.Array)
                    {
                        // templateIndex counts every element, parsed or not, so the logged number
                        // is the element's zero-based position. In [ok, 7, ok], the 7 is logged as
                        // template 1 and the other two are kept.
                        int templateIndex = 0;
                        foreach (var plateElement in jsonResponse.EnumerateArray())
                        {
                            try
                            {
                                // Any exception from the parser, such as a string where a number
                                // is expected, drops only this element.
                                var plateTemplate = ParsePhysicalPlateTemplateFromJson(plateElement);
                                if (plateTemplate != null)
                                {
                                    result.PlateTemplates.Add(plateTemplate);
                                }
                                templateIndex++;
                            }
                            catch (Exception parseEx)
                            {
                                _db.WriteLog($"Error parsing physical plate template {templateIndex}: {parseEx.Message}",
                                    "Warning", "ApiService");
                                templateIndex++;
                                continue;
                            }
                        }
                    }
                    else
                    {
                        // Only a bare array is accepted. An object wrapper such as {"data":[...]}
                        // fails with 'expected array, got Object'.
                        return new FetchPhysicalPlatesResult
                        {
                            IsSuccess = false,
                            ErrorMessage = $"Unexpected response format: expected array, got {jsonResponse.ValueKind}"
                        };
                    }

                    // The logged count is the number of templates kept, after skipped elements
                    // have been left out.
                    _db.WriteLog($"Physical plate templates fetch successful: received {result.PlateTemplates.Count} templates from server",
                        "Info", "ApiService");
                    return result;
                }
                catch (JsonException ex)
                {
                    // Unlike the sync handler, this one passes the parser's message on to the
                    // caller.
                    _db.WriteLog($"Failed to parse physical plate templates response: {ex.Message}", "Error", "ApiService");
                    return new FetchPhysicalPlatesResult
                    {
                        IsSuccess = false,
                        ErrorMessage = $"Invalid response format from server: {ex.Message}"
                    };
                }
            }
            else
            {
                // Check for authentication errors
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // Same token removal and re-login flag as the other template handlers.
                    _db.WriteLog($"Physical plate templates fetch failed: Unauthorized (401)", "Warning", "ApiService");
                    
                    // Clear the access token since it's invalid
                    _db.DeleteAppSetting("access_token");
                    
                    return new FetchPhysicalPlatesResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Authentication failed. Please log in again.",
                        RequiresReauthentication = true
                    };
                }
                
                // There is no separate 422 branch here; every failure other than 401 gets the
                // generic server-error message.
                _db.WriteLog($"Physical plate templates fetch failed with status {(int)response.StatusCode}: {responseContent}", "Error", "ApiService");

                return new FetchPhysicalPlatesResult
                {
                    IsSuccess = false,
                    ErrorMessage = $"Server error ({(int)response.StatusCode}): {response.ReasonPhrase}"
                };
            }
        }

        /// <summary>
        /// Processes the HTTP response from the fetch endpoint
        /// </summary>
        private async Task<FetchTemplatesResult> ProcessFetchResponse(HttpResponseMessage response)
        {
            var responseContent = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                try
                {
                    // Property lookups below are case-sensitive, so 'Templates' or 'DATA' would
                    // not be found.
                    var jsonResponse = JsonSerializer.Deserialize<JsonElement>(responseContent);
                    // Templates starts empty, so every success path returns a list, possibly with
                    // nothing in it.
                    var result = new FetchTemplatesResult
                    {
                        IsSuccess = true,
                        Templates = new List<RegistrationPlateTemplate>()
                    };

                    // Handle different response formats
                    JsonElement templatesArray;
                    
                    // Check if response is directly an array
                    if (jsonResponse.ValueKind == JsonValueKind.Array)
                    {
                        // A bare array is used as it is.
                        templatesArray = jsonResponse;
                    }
                    // Check if response is an object containing templates array
                    else if (jsonResponse.ValueKind == JsonValueKind.Object)
                    {
                        // Try common alternative property names
                        if (!jsonResponse.TryGetProperty("templates", out templatesArray) &&
                            !jsonResponse.TryGetProperty("data", out templatesArray))
                        {
                            // When neither property exists, default(JsonElement) has ValueKind
                            // Undefined and fails the array check below, so {"status":"ok"}
                            // returns success with no templates rather than an error. The same
                            // happens when 'templates' exists but is not an array, because 'data'
                            // is consulted only when 'templates' is absent.
                            templatesArray = default;
                        }
                    }
                    else
                    {
                        // Anything other than an array or an object, for example a bare string,
                        // number or null, is rejected outright.
                        return new FetchTemplatesResult
                        {
                            IsSuccess = false,
                            ErrorMessage = $"Unexpected response format: expected array or object, got {jsonResponse.ValueKind}"
                        };
                    }

                    if (templatesArray.ValueKind == JsonValueKind.Array)
                    {
                        // Counts every element, so the logged index is the element's position in
                        // the array even after earlier failures.
                        int templateIndex = 0;
                        foreach (var templateElement in templatesArray.EnumerateArray())
                        {
                            try
                            {
                                // ParseTemplateFromJson throws on a non-object element or on a
                                // wrongly typed value in one of its strict reads; such elements
                                // are logged and skipped.
                                var template = ParseTemplateFromJson(templateElement);
                                if (template != null)
                                {
                                    result.Templates.Add(template);
                                }
                                templateIndex++;
                            }
                            catch (Exception parseEx)
                            {
                                _db.WriteLog($"Error parsing individual template {templateIndex}: {parseEx.Message}", "Warning", "ApiService");
                                templateIndex++;
                                // Continue parsing other templates instead of failing completely
                                continue;
                            }
                        }
                    }

                    _db.WriteLog($"Template fetch successful: received {result.Templates.Count} registration templates from server",
                        "Info", "ApiService");
                    return result;
                }
                catch (JsonException ex)
                {
                    _db.WriteLog($"Failed to parse template fetch response: {ex.Message}", "Error", "ApiService");
                    return new FetchTemplatesResult
                    {
                        IsSuccess = false,
                        ErrorMessage = $"Invalid response format from server: {ex.Message}"
                    };
                }
            }
            else
            {
                // Check for authentication errors
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // Same token removal and re-login flag as the sync handler.
                    _db.WriteLog($"Template fetch failed: Unauthorized (401)", "Warning", "ApiService");
                    
                    // Clear the access token since it's invalid
                    _db.DeleteAppSetting("access_token");
                    
                    return new FetchTemplatesResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Authentication failed. Please log in again.",
                        RequiresReauthentication = true
                    };
                }
                
                _db.WriteLog($"Template fetch failed with status {(int)response.StatusCode}: {responseContent}", "Error", "ApiService");

                return new FetchTemplatesResult
                {
                    IsSuccess = false,
                    ErrorMessage = $"Server error ({(int)response.StatusCode}): {response.ReasonPhrase}"
                };
            }
        }

        /// <summary>
        /// Parses a physical plate template from JSON for the direct array response format.
        /// </summary>
        private PlateTemplate ParsePhysicalPlateTemplateFromJson(JsonElement plateElement)
        {
            try
            {
                // Checked first because TryGetProperty throws InvalidOperationException on arrays
                // and scalars; throwing JsonException instead gives the caller's per-item log a
                // clearer message.
                if (plateElement.ValueKind != JsonValueKind.Object)
                    throw new JsonException($"Expected plate template to be a JSON object, but got {plateElement.ValueKind}");

                // Every field is optional: a missing key leaves the property as PlateTemplate
                // constructs it.
                var plateTemplate = new PlateTemplate();

                // Parse ID
                if (plateElement.TryGetProperty("id", out var idElement))
                {
                    // GetInt32 throws for a non-number or for a number that is not a whole Int32,
                    // such as 12.5, and that exception drops the whole plate in the caller's loop.
                    plateTemplate.Id = idElement.GetInt32();
                }

                // Parse Name (required)
                if (plateElement.TryGetProperty("name", out var nameElement))
                {
                    // A JSON null name becomes an empty string; a non-string value throws.
                    plateTemplate.Name = nameElement.GetString() ?? "";
                }

                // Parse Width
                if (plateElement.TryGetProperty("width", out var widthElement))
                {
                    // Width and height go into the millimetre properties as whole numbers; 520.5
                    // throws rather than being rounded.
                    plateTemplate.WidthMm = widthElement.GetInt32();
                }

                // Parse Height
                if (plateElement.TryGetProperty("height", out var heightElement))
                {
                    plateTemplate.HeightMm = heightElement.GetInt32();
                }

                // Parse Number of Lines
                if (plateElement.TryGetProperty("lines", out var linesElement))
                {
                    plateTemplate.NumberOfLines = linesElement.GetInt32();
                }

                // Parse Font (map from API format)
                if (plateElement.TryGetProperty("font", out var fontElement))
                {
                    // A JSON null font becomes 'Standard'. The two known names are stored with one
                    // casing, so 'MOTORCYCLE' is stored as 'Motorcycle', and any other value is
                    // stored as received.
                    var fontValue = fontElement.GetString() ?? "Standard";
                    if (fontValue.Equals("standard", StringComparison.OrdinalIgnoreCase))
                    {
                        plateTemplate.FontName = "Standard";
                    }
                    else if (fontValue.Equals("motorcycle", StringComparison.OrdinalIgnoreCase))
                    {
                        plateTemplate.FontName = "Motorcycle";
                    }
                    else
                    {
                        plateTemplate.FontName = fontValue;
                    }
                }

                // Parse BSAU Offset
                if (plateElement.TryGetProperty("bsau_offset", out var bsauOffsetElement))
                {
                    plateTemplate.BSAUOffset = bsauOffsetElement.GetInt32();
                }

                // Parse Sort Order
                if (plateElement.TryGetProperty("sort_order", out var sortOrderElement))
                {
                    // Unlike the other integers, sort_order is read only when it is a number, so
                    // null or "3" leave the property unchanged instead of dropping the plate; a
                    // fractional number such as 3.5 still throws.
                    if (sortOrderElement.ValueKind == JsonValueKind.Number)
                    {
                        plateTemplate.SortOrder = sortOrderElement.GetInt32();
                    }
                }

                // Parse timestamps
                if (plateElement.TryGetProperty("created_at", out var createdElement) && 
                    createdElement.ValueKind != JsonValueKind.Null)
                {
                    // TryParse uses the current culture and leaves CreatedAt unchanged when the
                    // text does not parse. A non-string value, such as a numeric timestamp, makes
                    // GetString throw and drops the plate.
                    if (DateTime.TryParse(createdElement.GetString(), out var createdDate))
                    {
                        plateTemplate.CreatedAt = createdDate;
                    }
                }

                if (plateElement.TryGetProperty("updated_at", out var updatedElement) && 
                    updatedElement.ValueKind != JsonValueKind.Null)
                {
                    // Same handling as created_at.
                    if (DateTime.TryParse(updatedElement.GetString(), out var updatedDate))
                    {
                        plateTemplate.UpdatedAt = updatedDate;
                    }
                }

                return plateTemplate;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Parses a registration plate template from JSON with flexible type handling (matches fetch-templates endpoint)
        /// </summary>
        private RegistrationPlateTemplate ParseTemplateFromJson(JsonElement templateElement)
        {
            try
            {
                // Same reason as in the physical-plate parser: TryGetProperty cannot be used on a
                // non-object, so it is rejected here with a clear message.
                if (templateElement.ValueKind != JsonValueKind.Object)
                    throw new JsonException($"Expected template to be a JSON object, but got {templateElement.ValueKind}");
                // Fields missing from the JSON keep whatever RegistrationPlateTemplate sets when
                // it is constructed, apart from Guid, Name, CreatedDate and LastUsed, which always
                // get a value here.
                var template = new RegistrationPlateTemplate();

                // Parse BASIC TEMPLATE PROPERTIES
                if (templateElement.TryGetProperty("guid", out var guidElement))
                {
                    // A missing, null or unparseable guid is replaced by a new random one, so such
                    // a template gets a different identity on every fetch; 'abc' and null both end
                    // up with Guid.NewGuid(). A non-string guid, such as a number, makes GetString
                    // throw, and the template is skipped.
                    if (Guid.TryParse(guidElement.GetString(), out var guid))
                    {
                        template.Guid = guid;
                    }
                    else
                    {
                        // Generate new GUID if parsing fails
                        template.Guid = Guid.NewGuid();
                    }
                }
                else
                {
                    // Generate new GUID if not provided
                    template.Guid = Guid.NewGuid();
                }

                // Parse name (required field)
                if (templateElement.TryGetProperty("name", out var nameElement))
                {
                    // A missing name gives 'Unnamed Template', but a JSON null name gives an empty
                    // string.
                    template.Name = nameElement.GetString() ?? "";
                }
                else
                {
                    template.Name = "Unnamed Template";
                }

                // Parse optional name fields with null handling
                if (templateElement.TryGetProperty("dealer_name", out var dealerNameElement))
                {
                    // JSON null stays null here, and ConvertTemplateToApiFormat turns empty
                    // strings back into null when sending.
                    template.DealerName = dealerNameElement.GetString();
                }
                if (templateElement.TryGetProperty("postcode", out var postcodeElement))
                {
                    template.Postcode = postcodeElement.GetString();
                }

                // Parse PostCodeTwoLines (supporting both boolean and integer)
                if (templateElement.TryGetProperty("postcode_two_lines", out var twoLinesElement))
                {
                    // Handle both boolean and integer values
                    if (twoLinesElement.ValueKind == JsonValueKind.True || 
                        (twoLinesElement.ValueKind == JsonValueKind.Number && twoLinesElement.TryGetInt32(out var intVal) && intVal == 1))
                    {
                        // Only JSON true or the integer 1 give true; false, 0, 2, 1.5, "1" and
                        // null all give false.
                        template.PostCodeTwoLines = true;
                    }
                    else
                    {
                        template.PostCodeTwoLines = false;
                    }
                }

                // FRONT PLATE PROPERTIES
                if (templateElement.TryGetProperty("front_has_border", out var frontBorderElement))
                {
                    // The boolean flags are read strictly: a value of 1 or "true" makes GetBoolean
                    // throw, which drops the whole template, unlike postcode_two_lines above.
                    template.FrontHasBorder = frontBorderElement.GetBoolean();
                }

                // Integers go through ParseIntProperty, which stores 0 for a wrongly typed value
                // instead of dropping the template.
                ParseIntProperty(templateElement, "front_border_thickness",
                    value => template.FrontBorderThickness = value);

                if (templateElement.TryGetProperty("front_has_flag", out var frontFlagElement))
                {
                    template.FrontHasFlag = frontFlagElement.GetBoolean();
                }

                // A JSON null position falls back to 'Both', the same value
                // ConvertTemplateToApiFormat sends for a null position.
                ParseStringProperty(templateElement, "front_flag_position",
                    value => template.FrontFlagPosition = value ?? "Both");
                // The id arrives as a string and is parsed by ParsePlateTemplateId; a value that
                // cannot be parsed becomes 1.
                ParsePlateTemplateId(templateElement, "front_plate_template_id",
                    id => template.FrontPlateTemplateId = id, "front");

                // Parse scalable font properties for front plate
                ParseStringProperty(templateElement, "front_dealer_name_font_name",
                    value => template.FrontDealerNameFontName = value ?? "Arial");
                // A wrongly typed font size falls back to 16.0 through ParseDoubleProperty; a
                // whole number such as 14 is read as 14.0.
                ParseDoubleProperty(templateElement, "front_dealer_name_font_size",
                    value => template.FrontDealerNameFontSize = value);
                if (templateElement.TryGetProperty("front_dealer_name_font_bold", out var frontDealerBoldElement))
                    template.FrontDealerNameFontBold = frontDealerBoldElement.GetBoolean();
                if (templateElement.TryGetProperty("front_dealer_name_font_italic", out var frontDealerItalicElement))
                    template.FrontDealerNameFontItalic = frontDealerItalicElement.GetBoolean();
                ParseStringProperty(templateElement, "front_dealer_name_colour",
                    value => template.FrontDealerNameColour = value ?? "#000000");
                ParseIntProperty(templateElement, "front_dealer_y_position",
                    value => template.FrontDealerYPosition = value);

                ParseStringProperty(templateElement, "front_post_code_font_name",
                    value => template.FrontPostCodeFontName = value ?? "Arial");
                ParseDoubleProperty(templateElement, "front_post_code_font_size",
                    value => template.FrontPostCodeFontSize = value);
                if (templateElement.TryGetProperty("front_post_code_font_bold", out var frontPostBoldElement))
                    template.FrontPostCodeFontBold = frontPostBoldElement.GetBoolean();
                if (templateElement.TryGetProperty("front_post_code_font_italic", out var frontPostItalicElement))
                    template.FrontPostCodeFontItalic = frontPostItalicElement.GetBoolean();
                ParseStringProperty(templateElement, "front_post_code_colour",
                    value => template.FrontPostCodeColour = value ?? "#000000");
                ParseIntProperty(templateElement, "front_post_code_y_position",
                    value => template.FrontPostCodeYPosition = value);

                ParseStringProperty(templateElement, "front_border_colour",
                    value => template.FrontBorderColour = value ?? "#000000");

                // REAR PLATE PROPERTIES
                if (templateElement.TryGetProperty("rear_has_border", out var rearBorderElement))
                {
                    // The rear block repeats the front block key for key, with the rear_ prefix
                    // and the same fallbacks.
                    template.RearHasBorder = rearBorderElement.GetBoolean();
                }

                ParseIntProperty(templateElement, "rear_border_thickness",
                    value => template.RearBorderThickness = value);

                if (templateElement.TryGetProperty("rear_has_flag", out var rearFlagElement))
                {
                    template.RearHasFlag = rearFlagElement.GetBoolean();
                }

                ParseStringProperty(templateElement, "rear_flag_position",
                    value => template.RearFlagPosition = value ?? "Both");
                // Passed 'rear' just as the front call passes 'front'; the fallback id is 1 in
                // both cases.
                ParsePlateTemplateId(templateElement, "rear_plate_template_id",
                    id => template.RearPlateTemplateId = id, "rear");
                ParseStringProperty(templateElement, "rear_dealer_name_font_name",
                    value => template.RearDealerNameFontName = value ?? "Arial");
                ParseDoubleProperty(templateElement, "rear_dealer_name_font_size",
                    value => template.RearDealerNameFontSize = value);
                if (templateElement.TryGetProperty("rear_dealer_name_font_bold", out var rearDealerBoldElement))
                    template.RearDealerNameFontBold = rearDealerBoldElement.GetBoolean();
                if (templateElement.TryGetProperty("rear_dealer_name_font_italic", out var rearDealerItalicElement))
                    template.RearDealerNameFontItalic = rearDealerItalicElement.GetBoolean();
                ParseStringProperty(templateElement, "rear_dealer_name_colour",
                    value => template.RearDealerNameColour = value ?? "#000000");
                ParseIntProperty(templateElement, "rear_dealer_y_position",
                    value => template.RearDealerYPosition = value);

                ParseStringProperty(templateElement, "rear_post_code_font_name",
                    value => template.RearPostCodeFontName = value ?? "Arial");
                ParseDoubleProperty(templateElement, "rear_post_code_font_size",
                    value => template.RearPostCodeFontSize = value);
                if (templateElement.TryGetProperty("rear_post_code_font_bold", out var rearPostBoldElement))
                    template.RearPostCodeFontBold = rearPostBoldElement.GetBoolean();
                if (templateElement.TryGetProperty("rear_post_code_font_italic", out var rearPostItalicElement))
                    template.RearPostCodeFontItalic = rearPostItalicElement.GetBoolean();
                ParseStringProperty(templateElement, "rear_post_code_colour",
                    value => template.RearPostCodeColour = value ?? "#000000");
                ParseIntProperty(templateElement, "rear_post_code_y_position",
                    value => template.RearPostCodeYPosition = value);

                ParseStringProperty(templateElement, "rear_border_colour",
                    value => template.RearBorderColour = value ?? "#000000");

                // DATABASE COMPATIBILITY FIELDS
                template.CreatedDate = DateTime.Now;
                // Both dates are set to the local time of parsing rather than taken from the
                // server, so every fetch gives each template fresh CreatedDate and LastUsed
                // values.
                template.LastUsed = DateTime.Now;

                return template;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Parse a PlateTemplateId with error handling and fallback
        /// </summary>
        private void ParsePlateTemplateId(JsonElement templateElement, string propertyName, Action<int> setter, string plateType)
        {
            // A missing key leaves the id as it was.
            if (templateElement.TryGetProperty(propertyName, out var idElement))
            {
                // GetString runs outside the try, so a numeric id such as 3, rather than "3",
                // throws InvalidOperationException out of this method and the caller skips the
                // template. A JSON null gives null, fails TryParse and falls back to 1.
                var stringValue = idElement.GetString();
                try
                {
                    // int.TryParse uses the current culture and allows surrounding whitespace and
                    // a sign, so " 7 " becomes 7, while "7a" or "" fall back.
                    if (int.TryParse(stringValue, out var intValue))
                    {
                        setter(intValue);
                    }
                    else
                    {
                        // The throw only sends the failure into the catch below, which applies the
                        // fallback id of 1.
                        throw new Exception($"Unable to parse '{stringValue}' as int");
                    }
                }
                catch (Exception)
                {
                    setter(1); // Set default template ID
                }
            }
        }

        /// <summary>
        /// Parse a string property
        /// </summary>
        private void ParseStringProperty(JsonElement templateElement, string propertyName, Action<string?> setter)
        {
            // With the key missing, the setter is not called, so the lambda's fallback does not
            // apply either. With JSON null, the setter gets null and the lambda applies its
            // default, for example 'Arial'. A number or boolean makes GetString throw, nothing
            // here catches it, and the template is skipped.
            if (templateElement.TryGetProperty(propertyName, out var element))
            {
                setter(element.GetString());
            }
        }

        /// <summary>
        /// Parse a double property with error handling and fallback
        /// </summary>
        private void ParseDoubleProperty(JsonElement templateElement, string propertyName, Action<double> setter)
        {
            if (templateElement.TryGetProperty(propertyName, out var element))
            {
                // Any read failure, such as null or "14", sets 16.0. Values are not range-checked,
                // so 0 or -3 are stored as given.
                try
                {
                    setter(element.GetDouble());
                }
                catch (Exception)
                {
                    setter(16.0); // Default font size
                }
            }
        }

        /// <summary>
        /// Parse an integer property with error handling and fallback
        /// </summary>
        private void ParseIntProperty(JsonElement templateElement, string propertyName, Action<int> setter)
        {
            if (templateElement.TryGetProperty(propertyName, out var element))
            {
                // A failed read, such as 2.5, "2", null or a value beyond the Int32 range, sets 0
                // rather than skipping the template.
                try
                {
                    setter(element.GetInt32());
                }
                catch (Exception)
                {
                    setter(0); // Default value
                }
            }
        }

        /// <summary>
        /// Syncs print count data to the external API
        /// </summary>
        public async Task<PrintCountSyncResult> SyncPrintCountAsync(
            List<PrintJob> printJobs,
            CancellationToken cancellationToken = default)
        {
            // Reports the given print jobs and turns the reply into a PrintCountSyncResult. Unlike
            // the template calls, it writes nothing to the log and leaves the stored token in
            // place on a 401.
            try
            {
                if (string.IsNullOrEmpty(_apiUrl))
                {
                    return new PrintCountSyncResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "API URL not configured"
                    };
                }

                // Same guard as the template calls, with a shorter message.
                var accessToken = _db.GetAppSetting("access_token");
                if (string.IsNullOrEmpty(accessToken))
                {
                    return new PrintCountSyncResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "No access token available"
                    };
                }

                // A null printJobs throws ArgumentNullException at Select, which the general catch
                // returns as its message. An empty list still posts {"prints":[]}. The invariant
                // culture keeps ':' and the Gregorian year whatever the machine's culture, and HH
                // is 24-hour, so 3:05:09 pm is written as 15:05:09. No offset or zone is
                // written. A null printer name is sent as "".
                var requestData = new
                {
                    prints = printJobs.Select(j => new
                    {
                        printed_at = j.PrintedAt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                        printer_name = j.PrinterName ?? string.Empty
                    }).ToArray()
                };

                var json = JsonSerializer.Serialize(requestData);

                _httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessToken);

                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var endpoint = "/api/print-count";
                var fullUrl = $"{_apiUrl}{endpoint}";

                // One POST per call, with no log entry and no retry.
                var response = await _httpClient.PostAsync(fullUrl, content, cancellationToken);
                // Read on every outcome but used only when the status is a success.
                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        // An empty or non-JSON body throws JsonException. A body that is not an
                        // object, or a success field that is not a boolean, throws
                        // InvalidOperationException instead, which the JsonException clause does
                        // not catch, so it ends in the general catch with its raw message.
                        var jsonResponse = JsonSerializer.Deserialize<JsonElement>(responseContent);

                        var success = false;
                        // Success has to be stated by the server: a missing 'success' leaves it
                        // false, so a 200 with {} is reported as 'Server rejected the sync
                        // request'.
                        if (jsonResponse.TryGetProperty("success", out var successElement))
                        {
                            success = successElement.GetBoolean();
                        }

                        var syncedCount = 0;
                        // A missing amount_of_prints leaves SyncedCount at 0 even when the server
                        // reports success; the count comes from the server, not from
                        // printJobs.Count.
                        if (jsonResponse.TryGetProperty("amount_of_prints", out var countElement))
                        {
                            syncedCount = countElement.GetInt32();
                        }

                        if (success)
                        {
                            return new PrintCountSyncResult
                            {
                                IsSuccess = true,
                                SyncedCount = syncedCount
                            };
                        }

                        return new PrintCountSyncResult
                        {
                            IsSuccess = false,
                            ErrorMessage = "Server rejected the sync request"
                        };
                    }
                    catch (JsonException)
                    {
                        return new PrintCountSyncResult
                        {
                            IsSuccess = false,
                            ErrorMessage = "Invalid response format from server"
                        };
                    }
                }

                // Sets RequiresReauthentication but, unlike the template handlers, does not delete
                // the access_token setting.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    return new PrintCountSyncResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Authentication failed",
                        RequiresReauthentication = true
                    };
                }

                // Other statuses give only the numeric code, with no reason phrase or body.
                return new PrintCountSyncResult
                {
                    IsSuccess = false,
                    ErrorMessage = $"Server error ({(int)response.StatusCode})"
                };
            }
            catch (HttpRequestException)
            {
                // Every HttpRequestException, name-resolution failures included, maps to one fixed
                // message, and the exception text is not kept.
                return new PrintCountSyncResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Network connectivity issue"
                };
            }
            catch (TaskCanceledException)
            {
                // Caller cancellation and the 15-second client timeout are not told apart here;
                // both are reported as 'Request timed out'.
                return new PrintCountSyncResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Request timed out"
                };
            }
            catch (Exception ex)
            {
                // Also returns the text of InvalidOperationException raised by an unexpected
                // response shape, unprefixed.
                return new PrintCountSyncResult
                {
                    IsSuccess = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Disposes the HttpClient
        /// </summary>
        public void Dispose()
        {
            // After this, calls on the instance reach a disposed HttpClient, which throws
            // ObjectDisposedException. The general catches turn that into an 'Unexpected error'
            // result for template calls, or the raw message for print counts.
            _httpClient?.Dispose();
        }
    }

}
