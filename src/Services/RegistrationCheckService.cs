/*
 * Looks up a vehicle registration number by posting it to the portal's regcheck endpoint, with the
 * stored access token as a bearer header, and turns every outcome into a RegistrationCheckResult
 * instead of throwing. A success carries the raw JSON and its parsed root. A failure carries a
 * user-facing message chosen by status code or exception type, and the caller's own cancellation
 * is flagged separately. Every outcome except cancellation and missing settings is written to the
 * database log under the "RegCheck" source, and one HttpClient is held for the instance's lifetime
 * until Dispose releases it.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace BRIREREL.Services;

/// <summary>
/// Class for communicating with the Brararia portal registration API
/// </summary>
public class RegistrationCheckService
{
    /// <summary>
    /// This is where the access token is read from, and where CheckRegistrationAsync writes its log
    /// entries.
    /// </summary>
    private readonly DatabaseService _db;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// One client is reused for every check, and its default headers are shared, so each call
    /// rewrites the Authorization header with whatever token is stored at that moment.
    /// </summary>
    private readonly HttpClient _httpClient;

    public RegistrationCheckService()
    {
        _db = new DatabaseService();
        _configuration = App.Configuration;
        _httpClient = new HttpClient();
        _httpClient.DefaultRequestHeaders.Accept.Clear();
        _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _httpClient.Timeout = TimeSpan.FromSeconds(10); // Set a timeout for the request
    }

    /// <summary>
    /// Check a registration number against Brararia Portal API
    /// </summary>
    /// <param name="registrationNumber">The registration number to check</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Registration check result with success status and data</returns>
    public async Task<RegistrationCheckResult> CheckRegistrationAsync(string registrationNumber, CancellationToken cancellationToken = default)
    {
        try
        {
            // API base URL
            string? baseApiUrl = _configuration["ApiSettings:BaseUrl"] ?? "https://portal.example";
            // The ?? fallback only replaces a missing key, so this branch is reached only when the
            // setting exists but is an empty string.
            if (string.IsNullOrEmpty(baseApiUrl))
            {
                return new RegistrationCheckResult
                {
                    IsSuccess = false,
                    ErrorMessage = "API URL not configured"
                };
            }

            // Get access token from settings
            string? accessToken = _db.GetAppSetting("access_token");
            // Without a token, no request is sent and nothing is logged; the caller just gets the
            // message back.
            if (string.IsNullOrEmpty(accessToken))
            {
                return new RegistrationCheckResult
                {
                    IsSuccess = false,
                    ErrorMessage = "No access token available"
                };
            }

            // Construct the registration check API endpoint
            string regCheckEndpoint = "/api/regcheck/";
            string fullApiUrl = baseApiUrl + regCheckEndpoint;

            // Set up the request
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            // Create the form data
            using var content = new MultipartFormDataContent
            {
                { new StringContent(registrationNumber), "reg" }
            };

            // Make the API request
            var response = await _httpClient.PostAsync(fullApiUrl, content, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                // Parse the JSON response
                string jsonResponse = await response.Content.ReadAsStringAsync(cancellationToken);

                try
                {
                    // A body that is not valid JSON throws JsonException here, which turns an HTTP
                    // success into a failed result; the log call below runs only after parsing
                    // succeeds.
                    var parsedData = JsonDocument.Parse(jsonResponse);

                    _db.WriteLog($"Registration check successful for: {registrationNumber}", "Info", "RegCheck");

                    return new RegistrationCheckResult
                    {
                        IsSuccess = true,
                        JsonResponse = jsonResponse,
                        ParsedData = parsedData.RootElement
                    };
                }
                catch (JsonException ex)
                {
                    _db.WriteLog($"Failed to parse JSON response for {registrationNumber}: {ex.Message}", "Error", "RegCheck");
                    return new RegistrationCheckResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Invalid JSON response from API"
                    };
                }
            }
            else
            {
                // Handle API errors
                string errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                // For example, a 404 with the reason "Not Found" gives "API returned 404: Not
                // Found", and this text goes only to the log.
                string errorMessage = $"API returned {(int)response.StatusCode}: {response.ReasonPhrase}";

                _db.WriteLog($"Registration check failed for {registrationNumber}: {errorMessage}", "Warning", "RegCheck");

                // Never dump the API's raw response body or reason phrase
                // into the dialog - pick wording by status class instead.
                string userMessage = (int)response.StatusCode switch
                {
                    (int)HttpStatusCode.PaymentRequired =>
                        "Unable to check registration. Please try again later.",
                    (int)HttpStatusCode.BadRequest =>
                        "Invalid registration number. Please check and try again.",
                    (int)HttpStatusCode.NotFound =>
                        "Registration not found. The vehicle may not be registered in the UK.",
                    (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.Forbidden =>
                        "Unable to verify registration at this time. Please check your account settings.",
                    (int)HttpStatusCode.TooManyRequests =>
                        "Too many requests. Please wait a moment and try again.",
                    >= 500 =>
                        "The vehicle check service is temporarily unavailable. Please try again later.",
                    _ => "Unable to check registration. Please try again later."
                };

                // ErrorMessage holds only the fixed wording, while the raw error body is still
                // returned in JsonResponse; a 503 falls to the >= 500 arm, and a 402 shares the
                // default message.
                return new RegistrationCheckResult
                {
                    IsSuccess = false,
                    ErrorMessage = userMessage,
                    JsonResponse = errorContent
                };
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's own cancel lands here. HttpClient's 10-second timeout is also a
            // TaskCanceledException, but it goes on to the catch-all as an error.
            return new RegistrationCheckResult
            {
                IsSuccess = false,
                ErrorMessage = "Request cancelled",
                IsCancelled = true
            };
        }
        catch (HttpRequestException ex)
        {
            // Transport failures such as DNS errors or refused connections land here, before the
            // general catch.
            _db.WriteLog($"Network error during registration check for {registrationNumber}: {ex.Message}", "Error", "RegCheck");
            return new RegistrationCheckResult
            {
                IsSuccess = false,
                ErrorMessage = "Unable to connect to the vehicle check service. Please check your internet connection and try again."
            };
        }
        catch (Exception ex)
        {
            // The 10-second timeout also lands here, so a slow service is reported as "Something
            // went wrong" rather than with the connection message.
            _db.WriteLog($"Unexpected error during registration check for {registrationNumber}: {ex.Message}", "Error", "RegCheck");
            return new RegistrationCheckResult
            {
                IsSuccess = false,
                ErrorMessage = "Something went wrong while checking the registration. Please try again."
            };
        }
    }

    /// <summary>
    /// Releases the HttpClient; the instance should not be used for checks after this.
    /// </summary>
    public void Dispose()
    {
        _httpClient?.Dispose();
    }
}

/// <summary>
/// Represents the result of a registration check operation
/// </summary>
public class RegistrationCheckResult
{
    /// <summary>
    /// This is true only when the reply was 2xx and parsed as JSON; in that case ParsedData is set
    /// and ErrorMessage stays empty.
    /// </summary>
    public bool IsSuccess { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public string JsonResponse { get; set; } = string.Empty;
    /// <summary>
    /// This is null for every failure; on success it is the root element of a JsonDocument created
    /// during the check.
    /// </summary>
    public JsonElement? ParsedData { get; set; }
    /// <summary>
    /// This is set only for the caller's own cancellation, and IsSuccess is false alongside it.
    /// </summary>
    public bool IsCancelled { get; set; } = false;
}
