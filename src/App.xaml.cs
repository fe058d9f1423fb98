/*
 * Startup sequence and process-wide error handling for the WPF application, driven by
 * Application_Startup. It first requires a working internet link and a matching reply from the
 * configured API server. Then, with the splash screen showing, it checks a stored token or shows a
 * login prompt, prepares the local database and printers on a worker thread, replaces local
 * template stores with server copies, and opens the main window. All server calls read the base
 * address from the static Configuration built at the start of startup. Every database or log step
 * creates its own DatabaseService. Unhandled exceptions from the dispatcher, the AppDomain and
 * unobserved tasks are logged, and the first two also raise EmergencySave.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using BRIREREL.Models;
using Microsoft.Extensions.Configuration;
using BRIREREL.Services;
using System;
using System.Reflection;
using System.Security.Cryptography;
using BRIREREL.Helpers;

namespace BRIREREL
{
    public partial class App : Application
    {
        /// <summary>
        /// Last-chance hook raised when an unhandled exception occurs, so that
        /// subscribers can save the operator's work before anything else happens.
        /// </summary>
        public static event EventHandler? EmergencySave;

        /// <summary>
        /// Re-entrancy guard for the warning box. MessageBox.Show runs a nested message loop, so
        /// another dispatcher exception can arrive while the box is open; that one is still logged
        /// and still triggers an emergency save, but it does not stack a second box. The finally
        /// block clears the flag, so a later, separate error shows its box again.
        /// </summary>
        private static bool _reporting;

        public App()
        {
            // Three sources are hooked because each reports a different kind of fault: exceptions
            // on the UI thread, exceptions on any other thread that will end the process, and
            // faulted tasks whose exception was never awaited and that the finalizer finds.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        /// <summary>
        /// UI-thread faults are the only kind this class can recover from. Setting Handled keeps
        /// the dispatcher loop running, so the main window stays open after the user dismisses the
        /// warning.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // The error is logged and the save is raised before the dialog appears, so both still
            // happen if showing the dialog fails or the user never closes it.
            Log("Unexpected error", e.Exception);
            RaiseEmergencySave();

            // Keep the application alive.
            e.Handled = true;

            // A fault raised while the warning is already on screen returns here, after its log
            // entry and emergency save are done.
            if (_reporting) return;
            _reporting = true;
            try
            {
                // Any exception from showing the box is swallowed. A throw from inside this
                // handler would otherwise raise a new unhandled exception with no handler left to
                // catch it.
                System.Windows.MessageBox.Show(
                    "Something went wrong, but your work has been kept.\n\n" +
                    $"{e.Exception.Message}\n\n" +
                    "If this keeps happening, please restart Smart Plate Printer.",
                    "Smart Plate Printer",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
            catch { }
            finally { _reporting = false; }
        }

        /// <summary>
        /// This event cannot cancel termination, so the handler can only log and try to save. The
        /// exception object can be any object; the cast gives null for a non-Exception, and Log
        /// then writes the message alone.
        /// </summary>
        private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log("Fatal error", e.ExceptionObject as Exception);
            RaiseEmergencySave();
        }

        /// <summary>
        /// Faulted tasks are only logged. EmergencySave is not raised, because these reach this
        /// point from the finalizer thread, usually long after the failing operation.
        /// </summary>
        private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            Log("Background task error", e.Exception);
            // Marking the exception observed stops the runtime's unobserved-task escalation policy
            // from treating it as an unhandled exception.
            e.SetObserved();
        }

        /// <summary>
        /// Runs every EmergencySave subscriber once, on the UI thread when one exists. Nothing
        /// escapes from this method, because it is only called from inside exception handlers.
        /// </summary>
        private static void RaiseEmergencySave()
        {
            try
            {
                // The delegate is copied into a local, so a subscriber detaching on another thread
                // cannot make it null between the check and the call.
                var handlers = EmergencySave;
                if (handlers == null) return;

                // Subscribers touch WPF controls, which are thread-affined.
                // A fault raised on a background thread must not turn the
                // recovery attempt into a hard cross-thread exception.
                var dispatcher = Application.Current?.Dispatcher;
                // A null dispatcher means there is no Application left to marshal to, so the
                // handlers run on the current thread. CheckAccess is true on the UI thread; there
                // a synchronous Invoke would block waiting on itself, so the handlers run
                // directly.
                if (dispatcher == null || dispatcher.CheckAccess())
                {
                    Invoke();
                }
                else
                {
                    // On a background thread, the handlers are marshalled to the UI thread. The
                    // timeout means the call waits at most five seconds for the UI thread to start
                    // them, so a busy or blocked dispatcher cannot hold the failing thread
                    // forever.
                    dispatcher.Invoke(Invoke, TimeSpan.FromSeconds(5));
                }

                void Invoke()
                {
                    // Subscribers are called one at a time with their own try/catch. One throwing
                    // subscriber then cannot stop the ones after it from saving. Sender is null
                    // because the event is static.
                    foreach (EventHandler h in handlers.GetInvocationList())
                    {
                        try { h(null, EventArgs.Empty); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Error sink used by the unhandled-exception hooks. It writes through a fresh
        /// DatabaseService at level "Error" with source "App". Any failure, including a database
        /// that cannot be opened, is swallowed so that logging never becomes a second fault.
        /// </summary>
        internal static void Log(string message, Exception? ex)
        {
            try
            {
                var db = new DatabaseService();
                // For a log call with "Fatal error" and an exception whose message is "Disk full",
                // the entry text is "Fatal error: Disk full". ex.ToString() goes in the detail
                // field, so the stack trace is kept there. With a null exception, only the message
                // is written and the detail is null.
                db.WriteLog(message + (ex == null ? "" : ": " + ex.Message), "Error", "App", ex?.ToString());
            }
            catch { }
        }
   
        /// <summary>
        /// Set once in Application_Startup before any server call. TestApiConnectivity,
        /// VerifyTokenWithServer and APILogin all index it, so none of them may run before startup
        /// has built it.
        /// </summary>
        public static IConfiguration Configuration { get; private set; }

        /// <summary>
        /// Startup runs in a fixed order. It checks connectivity, then authentication, then builds
        /// the local database, printers and warm-up, then syncs the templates, and only then opens
        /// the main window; each step assumes the earlier ones have finished. Before showing the
        /// splash, the shutdown mode is switched to explicit. With the default mode, closing or
        /// hiding the splash and login windows while no other window exists would end the
        /// application before MainWindow is created. The method is async void because it is an
        /// event handler; an exception after an await reaches the dispatcher hook above.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            // Setup Configuration
            var builder = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
            
            // appsettings.json is optional, so a missing file gives an empty configuration. Every
            // BaseUrl lookup then falls back to its built-in address.
            Configuration = builder.Build();
            
            // Step 1: Test API Connectivity first
            bool connectivityTestPassed = await TestApiConnectivity();
            // When the user declines to retry, startup stops before the splash, database or login
            // are touched, and Shutdown ends the application.
            if (!connectivityTestPassed)
            {
                // Shutdown the application if connectivity test fails
                System.Windows.Application.Current.Shutdown();
                return;
            }
            
            // Temporarily prevent application shutdown during background operations
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Show spinner window
            var splash = new SplashScreen();
            splash.Show();
            // The short await gives the dispatcher a chance to render the splash. The
            // authorization check that follows runs synchronously on this thread.
            await Task.Delay(100); // Brief pause to allow splash screen to appear

            // Step 2: Auto-Authentication - check for stored token
            // Use synchronous wrapper but keep it on UI thread to avoid deadlocks
            bool authenticationSuccessful = CheckAuthorization(splash);
            // A false result comes only from paths that have already called
            // Application.Current.Shutdown, so this return just stops the remaining startup steps.
            // The shutdown mode is still explicit at this point, and only that call ends the
            // process.
            if (!authenticationSuccessful)
            {
                return; // User chose to exit or authentication failed
            }

            // Step 3: Proceed with Initialization after successful authentication
            await Task.Run(() =>
            {
                // These three steps run on a thread-pool thread so the UI thread stays free while
                // the database is opened and the printers are queried. The splash updates are
                // called from that worker thread.
                splash.UpdateStatus("Initializing Database...");
                InitializeDatabase();
                // The 100 ms pauses only keep each status message visible long enough to read. No
                // later step depends on them.
                System.Threading.Thread.Sleep(100);

                splash.UpdateStatus("Registering Attached Printers...");
                // This must follow InitializeDatabase, because each printer is registered through
                // the database that the previous step prepared.
                ScanAndRegisterPrinters();
                System.Threading.Thread.Sleep(100);
                
                splash.UpdateStatus("Warming up printers...");
                // Warm-up reads its printer list from the database, not from the system. It
                // therefore covers the printers just registered plus any registered in earlier
                // runs.
                WarmUpAllPrinters();
                System.Threading.Thread.Sleep(100);
            });

            // Fetch templates from server (AFTER all local stores are initialized)
            // This ensures no local templates conflict with server templates
            splash.UpdateStatus("Syncing templates from server...");
            // The sync is awaited on the UI thread after the Task.Run block. Its wholesale replace
            // therefore overwrites the templates seeded by InitializeDatabase, not the other way
            // round. Failures are logged and never stop startup.
            await FetchTemplatesFromServer();

            // Step 4: Fetch plate templates from server (AFTER all local stores are initialized)
            // This ensures no local plate templates conflict with server templates
            splash.UpdateStatus("Syncing plate templates...");
            // Unlike the previous sync, this one can show a warning box when it ends with no plate
            // templates, before the main window appears.
            await FetchPhysicalPlateTemplatesFromServer();

            splash.UpdateStatus("Finalizing...");
            // After the pause, the splash closes and MainWindow opens. RenderPlateSafe is queued
            // at Loaded priority, so it runs only after layout has sized the canvas. The shutdown
            // mode then goes back to closing with the last window. AppUpdater is started without
            // an await, so the update check never delays the user.
            await Task.Delay(100); // Slight delay to show the final message
            
            // Close splash and show main window
            splash.Close();
            var main = new MainWindow();
            main.Show();

            // Paint the canvas once the visual tree exists and the layout pass has run.
            main.Dispatcher.InvokeAsync(() => main.RenderPlateSafe(),
                System.Windows.Threading.DispatcherPriority.Loaded);
            
            // Set ShutdownMode back to default now that the main window is visible
            this.ShutdownMode = ShutdownMode.OnLastWindowClose;

            // Check for a newer version in the background.
            AppUpdater.CheckInBackgroundAsync(main);
        }
        


        /// <summary>
        /// Tests connectivity to both internet and the API server
        /// </summary>
        /// <returns>True if all connectivity tests pass, false otherwise</returns>
        private async Task<bool> TestApiConnectivity()
        {
            // Each pass tests internet access first, then the API server. Every failure asks the
            // user Yes/No: Yes repeats the whole loop, including the internet check, and No
            // returns false. The loop ends only with a passing server test, a declined retry, or a
            // missing server address.
            while (true)
            {
                // First test general internet connectivity
                bool hasInternetConnection = await CheckInternetConnectivity();

                // Without general internet, the server check is skipped. The user sees a network
                // message instead of a misleading server error.
                if (!hasInternetConnection)
                {
                    // No internet connectivity detected
                    var retryResult = System.Windows.MessageBox.Show(
                        "Your computer does not appear to be connected to the internet.\n\n" +
                        "This application requires an active internet connection to verify your license and sync your data.\n\n" +
                        "Please check that:\n" +
                        "  •  Your Wi-Fi or ethernet cable is connected\n" +
                        "  •  Your router is switched on\n" +
                        "  •  Other websites load in your browser\n\n" +
                        "Would you like to try again?",
                        "No Internet Connection",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Warning);

                    // Retrying goes straight back to the internet check with no pause; the user's
                    // click sets the pace.
                    if (retryResult == System.Windows.MessageBoxResult.Yes)
                    {
                        continue; // Retry
                    }
                    else
                    {
                        return false; // User chose not to retry
                    }
                }

                // If we get here, general internet works. Now test the API server specifically.
                string baseUrl = Configuration["ApiSettings:BaseUrl"] ?? "https://portal.vendor.example";
                // The ?? fallback covers a missing key. This check catches a key present in
                // appsettings.json but set to an empty string, which cannot be fixed by retrying,
                // so there is no retry offer.
                if (string.IsNullOrEmpty(baseUrl))
                {
                    System.Windows.MessageBox.Show("The application is not configured correctly. The server address is missing.\n\nPlease contact your software supplier for assistance.", "Configuration Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return false;
                }

                string testEndpoint = "/api/test";
                string testUrl = baseUrl + testEndpoint;

                try
                {
                    // A new HttpClient is created and disposed on each pass, with a 10-second
                    // limit for this probe.
                    using (var client = new System.Net.Http.HttpClient())
                    {
                        client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                        client.Timeout = TimeSpan.FromSeconds(10); // 10 second timeout for API test

                        // When the 10-second timeout expires, HttpClient throws
                        // TaskCanceledException. The first catch below reports that as a timeout;
                        // DNS, TLS and refused-connection failures fall to the general catch.
                        var response = await client.GetAsync(testUrl);
                        
                        if (response.IsSuccessStatusCode)
                        {
                            var content = await response.Content.ReadAsStringAsync();
                            // A 2xx reply alone is not enough: the body must contain the text "API
                            // is working". A proxy or captive portal that answers 200 with its own
                            // page therefore does not pass.
                            if (content.Contains("API is working"))
                            {
                                return true; // API server test passed
                            }
                            else
                            {
                                // API responded but content is unexpected
                                var retryResult = System.Windows.MessageBox.Show(
                                    "The application server responded, but with an unexpected message.\n\n" +
                                    "This may indicate a server update is in progress.\n\n" +
                                    "If this problem persists, please contact your software supplier.\n\n" +
                                    "Would you like to try again?",
                                    "Server Error",
                                    System.Windows.MessageBoxButton.YesNo,
                                    System.Windows.MessageBoxImage.Warning);

                                if (retryResult == System.Windows.MessageBoxResult.Yes)
                                {
                                    continue; // Retry
                                }
                                else
                                {
                                    return false; // User chose not to retry
                                }
                            }
                        }
                        else
                        {
                            // API returned an error
                            var retryResult = System.Windows.MessageBox.Show(
                                "Your internet connection is working, but the application server could not be reached.\n\n" +
                                "This may be a temporary issue. Please try again in a few minutes.\n\n" +
                                "If this problem persists, please contact your software supplier.\n\n" +
                                "Would you like to try again?",
                                "Server Unavailable",
                                System.Windows.MessageBoxButton.YesNo,
                                System.Windows.MessageBoxImage.Warning);

                            // Any non-2xx status, including 4xx, is reported the same way, as the
                            // server being unavailable.
                            if (retryResult == System.Windows.MessageBoxResult.Yes)
                            {
                                continue; // Retry
                            }
                            else
                            {
                                return false; // User chose not to retry
                            }
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    // API request timed out
                    var retryResult = System.Windows.MessageBox.Show(
                        "Your internet connection is working, but the application server took too long to respond.\n\n" +
                        "This may be a temporary issue. Please try again in a few minutes.\n\n" +
                        "If this problem persists, please contact your software supplier.\n\n" +
                        "Would you like to try again?",
                        "Server Timeout",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Warning);

                    // This branch is reached only for a timeout, because TaskCanceledException is
                    // caught before the general Exception clause.
                    if (retryResult == System.Windows.MessageBoxResult.Yes)
                    {
                        continue; // Retry
                    }
                    else
                    {
                        return false; // User chose not to retry
                    }
                }
                catch (Exception)
                {
                    // Any other exception - general API connectivity issue
                    var retryResult = System.Windows.MessageBox.Show(
                        "Your internet connection is working, but the application server could not be reached.\n\n" +
                        "This may be a temporary issue. Please try again in a few minutes.\n\n" +
                        "If this problem persists, please contact your software supplier.\n\n" +
                        "Would you like to try again?",
                        "Server Unavailable",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Warning);

                    // Catches everything else from the request, such as HttpRequestException for
                    // DNS or connection failures and UriFormatException for a malformed BaseUrl.
                    // All of them get the same retry offer.
                    if (retryResult == System.Windows.MessageBoxResult.Yes)
                    {
                        continue; // Retry
                    }
                    else
                    {
                        return false; // User chose not to retry
                    }
                }
            }
        }
        
        /// <summary>
        /// Checks general internet connectivity by testing multiple reliable sites
        /// </summary>
        /// <returns>True if internet is available, false otherwise</returns>
        private async Task<bool> CheckInternetConnectivity()
        {
            // Test multiple reliable sites to avoid false negatives
            string[] testSites = {
                "https://www.google.com",
                "https://www.microsoft.com",
                "https://www.cloudflare.com"
            };

            // One client with a 5-second timeout is shared across all three probes. Because the
            // sites are tried in turn, the worst case with no network is about 15 seconds per
            // call.
            using (var client = new System.Net.Http.HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(5); // Short timeout for internet check

                // The first site that answers with a 2xx status ends the check. A non-success
                // status or any exception, including a timeout, moves on to the next site, and
                // false is returned only after all three fail.
                foreach (string site in testSites)
                {
                    try
                    {
                        var response = await client.GetAsync(site);
                        // Redirects are followed by HttpClient's default handler, so a site that
                        // redirects to its final page still counts as reachable here.
                        if (response.IsSuccessStatusCode)
                        {
                            return true; // At least one site is reachable
                        }
                    }
                    catch
                    {
                        // Continue to next site
                        continue;
                    }
                }

                // Reached only when every site either threw or returned a non-success status.
                return false; // No sites are reachable
            }
        }
        
        /// <summary>
        /// Handles the complete authentication flow
        /// </summary>
        /// <param name="splash">Splash screen reference for showing/hiding during authentication</param>
        /// <returns>True if authentication successful, false if the user exits or authentication fails</returns>
        private bool CheckAuthorization(SplashScreen splash)
        {
            // Runs synchronously on the UI thread, with the splash showing. It returns true only
            // when a stored token passes server verification or a new login succeeds; on false,
            // the application has already been asked to shut down.
            DatabaseService db = new DatabaseService();
            
            // First, try to get the stored access token
            string accessToken = db.GetAppSetting("access_token");
            
            // An empty string and a missing setting are treated alike: both skip verification and
            // go to the login prompt.
            if (!string.IsNullOrEmpty(accessToken))
            {
                // Verify the token is still valid on the server
                splash.UpdateStatus("Verifying existing session...");
                // A successful check also refreshes the stored user details, because
                // VerifyTokenWithServer saves whatever profile the server returns.
                bool tokenValid = VerifyTokenWithServer(accessToken);
                
                // A false result covers a rejected token, a network failure and an invalid license
                // alike. A missing server address, which makes the login attempt fail as well,
                // also ends here.
                if (tokenValid)
                {
                    // Token is valid, user can proceed
                    db.WriteLog("User auto-authenticated with existing token.", "Info", "Auth", null);
                    
                    return true;
                }
                else
                {
                    // Token exists but is invalid, clear all credentials and prompt for login
                    splash.UpdateStatus("Session expired, clearing credentials...");
                    // Clearing on an invalid token is done before the prompt, so a failed or
                    // cancelled login leaves no stale token or profile behind for the next start.
                    ClearAllCredentials(db);
                    db.WriteLog("Invalid token detected, cleared all credentials.", "Warning", "Auth", null);
                }
            }
            else
            {
                // No token exists, clear all credentials and prompt for login
                ClearAllCredentials(db);
                // The clear also runs when no token exists. Leftover saved credentials and user
                // details from an earlier session are thus removed before a fresh login.
                db.WriteLog("No access token found, cleared credentials.", "Info", "Auth", null);
            }
            
            // If we reach here, either no token was found or the token was invalid
            // Show the credential prompt for manual login
            return PromptUserForLogin(splash, db);
        }
        
        /// <summary>
        /// Verifies the stored token with the server
        /// </summary>
        /// <param name="token">Access token to verify</param>
        /// <returns>True if token is valid, false otherwise</returns>
        private bool VerifyTokenWithServer(string token)
        {
            // Same base-address rule as the connectivity test. The server endpoint is /api/user,
            // called with POST.
            string baseUrl = Configuration["ApiSettings:BaseUrl"] ?? "https://portal.vendor.example";
            if (string.IsNullOrEmpty(baseUrl))
            {
                return false;
            }

            string endpoint = "/api/user";
            string verifyUrl = baseUrl + endpoint;

            // The fingerprint is computed before the try block. GetMachineFingerprint cannot
            // throw, so this needs no guard.
            string machineHash = GetMachineFingerprint();
            using (var client = new HttpClient())
            {
                try
                {
                    // Set authorization header with Bearer token
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    // Accept is cleared before JSON is added, so only the JSON media type is
                    // requested.
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // The machine hash is sent twice, as a multipart form field and as a request
                    // header. The server can read it from either.
                    var multipartContent = new MultipartFormDataContent
                    {
                        { new StringContent(machineHash), "machine_hash" },
                    };
                    // DefaultRequestHeaders.Add validates header names and values; the hash is
                    // plain lowercase hex and passes.
                    client.DefaultRequestHeaders.Add("machine_hash", machineHash);

                    // Set a reasonable timeout for the verification request
                    client.Timeout = TimeSpan.FromSeconds(10);
                    
                    // Make verification request
                    var response = client.PostAsync(verifyUrl, multipartContent).Result;

                    // Any non-2xx status returns false without logging. Only exceptions are
                    // logged, in the catch below.
                    if (response.IsSuccessStatusCode)
                    {
                        // .Result blocks this thread until the body is read. The 10-second timeout
                        // above bounds the wait for the response.
                        string json = response.Content.ReadAsStringAsync().Result;
                        
                        // Parse the response to get user details and save them
                        string userDetails = json; // Default to full response
                        try
                        {
                            // The profile is taken from the first matching shape: a "data" object,
                            // then a "user" object, and otherwise the whole root. For example,
                            // {"data":{"name":"A"}} stores {"name":"A"}, while {"name":"A"} stores
                            // the full body.
                            var document = JsonDocument.Parse(json);
                            JsonElement userElement = document.RootElement;
                            
                            // Check different possible response structures
                            if (document.RootElement.TryGetProperty("data", out JsonElement dataElement) && 
                                dataElement.ValueKind == JsonValueKind.Object)
                            {
                                // userElement follows the chosen object, so the license fields
                                // below are read from the same node whose raw text is saved.
                                userDetails = dataElement.GetRawText();
                                userElement = dataElement;
                            }
                            else if (document.RootElement.TryGetProperty("user", out JsonElement userElement2) && 
                                     userElement2.ValueKind == JsonValueKind.Object)
                            {
                                // Reached only when "data" is absent or is not a JSON object.
                                userDetails = userElement2.GetRawText();
                                userElement = userElement2;
                            }
                            
                            // Check license validity: use computed is_license_valid when available (no client time parsing)
                            if (userElement.TryGetProperty("is_license_valid", out JsonElement isValidElement))
                            {
                                // A license reported as invalid is final. The user is told, the
                                // event is logged, and the application is asked to shut down; the
                                // profile is not saved and false is returned.
                                if (!isValidElement.GetBoolean())
                                {
                                    string invalidSuffix = "";
                                    // The expiry date is optional. It is shown only when the field
                                    // exists, is not JSON null, and parses as a date, formatted
                                    // like "05 Mar 2025". Otherwise the message leaves the date
                                    // out.
                                    if (userElement.TryGetProperty("license_expiry_date", out JsonElement expDateAlt) && expDateAlt.ValueKind != JsonValueKind.Null &&
                                        DateTime.TryParse(expDateAlt.GetString(), out var expAlt))
                                    {
                                        invalidSuffix = $"\n\nLicense expired on: {expAlt:dd MMM yyyy}";
                                    }
                                    MessageBox.Show(
                                        "Your license is no longer valid." + invalidSuffix + "\n\nPlease contact support to renew your license.",
                                        "License Invalid",
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Error);
                                    DatabaseService logDb = new DatabaseService();
                                    logDb.WriteLog("Token verification failed: License invalid", "Warning", "Auth", null);
                                    Application.Current.Shutdown();
                                    return false;
                                }
                            }
                            
                            if (userElement.TryGetProperty("company_logo", out JsonElement logo))
                            {
                                logo.GetString();
                            }
                        }
                        catch (Exception)
                        {
                            // If parsing fails, just treat the entire response as user details
                            userDetails = json;
                        }
                        
                        // Store user details in database (even partial data is useful)
                        DatabaseService db = new DatabaseService();
                        // Reached for any 2xx reply that was not stopped by the license check.
                        // When the JSON could not be parsed, the raw body is what gets stored.
                        db.SaveUserDetails(userDetails);
                        
                        db.WriteLog("User details fetched and stored successfully during token verification.", "Info", "Auth", null);
                        
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Log the error and return false
                    DatabaseService db = new DatabaseService();
                    // Timeouts, network failures and blocked .Result calls all surface here as
                    // exceptions. Only their message is written to the log, and the caller then
                    // treats the token as invalid.
                    db.WriteLog("Token verification failed: " + ex.Message, "Error", "Auth", null);
                    return false;
                }
            }
        }
        
        /// <summary>
        /// Clears all stored credentials (token and login details)
        /// </summary>
        /// <param name="db">Database service instance</param>
        private void ClearAllCredentials(DatabaseService db)
        {
            // Removes all three stored items: the token setting, the saved username and password
            // (overwritten with empty strings), and the user profile. A failure in any of them
            // stops the rest and is logged with the same db instance.
            try
            {
                // Clear access token
                db.DeleteAppSetting("access_token");
                
                // Clear user credentials
                db.SaveUserCredential("", ""); // Clear by saving empty values
                
                // Clear user details
                db.ClearUserDetails();
                
                // Log the clearance
                db.WriteLog("All credentials cleared from database.", "Info", "Auth", null);
            }
            catch (Exception ex)
            {
                // If the database itself is what failed, this WriteLog may throw as well. That
                // exception propagates to CheckAuthorization.
                db.WriteLog("Error clearing credentials: " + ex.Message, "Error", "Auth", null);
            }
        }
        

        /// <summary>
        /// Shows the login prompt for manual authentication.
        /// Returns to the prompt if the attempt failed; if the user cancels the prompt, the app closes.
        /// </summary>
        /// <param name="splash">Splash screen reference for hiding/showing during login</param>
        /// <param name="db">Database service instance</param>
        /// <returns>True if login and validation successful, false if user cancels/exits</returns>
        private bool PromptUserForLogin(SplashScreen splash, DatabaseService db)
        {
            // Temporarily hide splash screen to show login prompt
            splash.Hide();
            
            // Shared with the callback lambda below. Only a successful login sets it, which is
            // what ends the loop.
            bool authenticationSuccessful = false;
            
            // Each pass builds a new prompt with empty fields and shows it modally. A dialog that
            // ends with true before the callback reported success opens a fresh prompt.
            while (!authenticationSuccessful)
            {
                // Show login prompt with the API authentication callback
                var credentialPrompt = new CredentialPrompt()
                {
                    UsernameBox = { Text = "" },
                    PasswordBox = { Password = "" },
                    AuthenticateCallback = (user, pass) =>
                    {
                        // Always show splash during authentication attempt - this covers ALL authentication operations
                        splash.Show();
                        // The callback runs while the modal prompt is still open. The splash is
                        // shown over it during the blocking HTTP call and hidden again if the
                        // attempt fails.
                        splash.UpdateStatus("Authenticating...");
                        
                        // APILogin does the server call, shows its own error boxes, and on success
                        // stores the access token itself, which is why the token is read back from
                        // the database below.
                        var creds = new UserCredential { Username = user, Password = pass };
                        // Synchronously call the API for authentication
                        if (APILogin(creds))
                        {
                            // Save credentials for next startup (though token is primary auth method)
                        db.SaveUserCredential(user, pass);
                        
                        // Fetch user details after successful authentication
                        splash.UpdateStatus("Fetching user details...");
                        // This is the token APILogin just saved. Verifying it again saves the
                        // profile returned by /api/user, which overwrites the "user" object stored
                        // during login.
                        string accessToken = db.GetAppSetting("access_token");
                        if (!string.IsNullOrEmpty(accessToken))
                        {
                            // The result of this second check is ignored. The login already
                            // succeeded, so a failure here only means the profile may come from
                            // the login reply.
                            VerifyTokenWithServer(accessToken);
                        }
                        
                        // Log successful post-login operations
                            string machineHash = GetMachineFingerprint();
                            db.WriteLog($"User {user} authenticated. Machine: {machineHash}", "Info", "Auth", null);
                            
                            // Setting the flag before returning true lets the while loop end once
                            // the dialog closes.
                            authenticationSuccessful = true;
                            return true; // Authentication accepted
                        }
                        else
                        {
                            // Hide splash screen again after failed authentication attempt
                            splash.Hide();
                            
                            // Returning false is meant to leave the prompt open so the user can
                            // try again. The error was already shown by APILogin.
                            return false; // Return to credential prompt
                        }
                    }
                };
                
                // Show credential prompt as modal dialog (blocking)
                bool? dialogResult = credentialPrompt.ShowDialog();

                // If dialog was cancelled, close app safely
                if (dialogResult != true)
                {
                    // Any result other than true, including the window's close button, counts as a
                    // cancel. The splash is closed and the shutdown is requested here, so the
                    // caller only has to stop.
                    splash.Close();
                    db.WriteLog("User cancelled login or clicked Exit - shutting down application.", "Info", "Auth", null);
                    
                    // Exit application safely
                    Application.Current.Shutdown();
                    return false;
                }
            }

            // Show splash again for remaining initialization
            splash.Show();
            // The splash is shown again because the callback may have left it hidden, and startup
            // continues with it as the status display.
            return true;
        }

        /// <summary>
        /// Attempts to authenticate user with the API server
        /// </summary>
        /// <param name="creds">User credentials to authenticate</param>
        /// <returns>True if authentication successful, false otherwise</returns>
        private bool APILogin(UserCredential creds)
        {
            // Posts email, password, machine hash and machine name as multipart form data to
            // /api/login. It returns true only after a 2xx JSON reply carrying an access token and
            // no invalid license, with the token saved. Every failure shows its own message box
            // before returning false.
            string baseUrl = Configuration["ApiSettings:BaseUrl"] ?? "https://portal.vendor.example";
            if (string.IsNullOrEmpty(baseUrl))
            {
                MessageBox.Show("API URL not configured. Please check appsettings.json", "Configuration Error");
                return false;
            }

            string endpoint = "/api/login";
            string url = baseUrl + endpoint;

            // The machine name goes with the hash as a readable label. The hash is what identifies
            // the device.
            string machineHash = GetMachineFingerprint();
            string machineLabel = Environment.MachineName;

            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // Add timeout to avoid hanging
                client.Timeout = TimeSpan.FromSeconds(15);

                // StringContent sends each value as UTF-8 text. The form field for the username is
                // named "email".
                var multipartContent = new MultipartFormDataContent
                {
                    { new StringContent(creds.Username), "email" },
                    { new StringContent(creds.Password), "password" },
                    { new StringContent(machineHash), "machine_hash" },
                    { new StringContent(machineLabel), "machine_label" }
                };

                try
                {
                    // The body is read before the status is checked, so error replies can be
                    // parsed for a message. .Result blocks until the 15-second timeout at most.
                    var response = client.PostAsync(url, multipartContent).Result;
                    string content = response.Content.ReadAsStringAsync().Result;

                    // A body starting with "<" is taken as an HTML page, whatever the status code,
                    // for example a web server error page. It gets a server-down message instead
                    // of a JSON parse error.
                    if (content.TrimStart().StartsWith("<"))
                    {
                        MessageBox.Show("Server returned an error page. Please check if the API server is running.", "Server Error");
                        return false;
                    }

                    // Only 2xx replies are parsed for a token. Everything else goes through
                    // GetUserFriendlyErrorMessage.
                    if (response.IsSuccessStatusCode)
                    {
                        try
                        {
                            var jsonDoc = JsonDocument.Parse(content);
                            
                            // Extract the access token
                            string accessToken = jsonDoc.RootElement.GetProperty("access_token").GetString();
                            // GetProperty throws KeyNotFoundException when "access_token" is
                            // missing entirely; that lands in the parse-error catch. This check
                            // handles a present but null or empty value.
                            if (string.IsNullOrEmpty(accessToken))
                            {
                                MessageBox.Show("Invalid response from server: no access token received.", "Authentication Error");
                                return false;
                            }

                            string userDetails = ""; // Initialize variable to store user details to process once
                            // Only a "user" object is read here, unlike the data/user/root search
                            // in VerifyTokenWithServer. A reply without it saves the token but no
                            // profile.
                            if (jsonDoc.RootElement.TryGetProperty("user", out JsonElement userElement))
                            {
                                // Check license validity first
                                if (userElement.TryGetProperty("is_license_valid", out JsonElement isValidElement))
                                {
                                    // Same license rule as in verification: an invalid license
                                    // shows the expiry date when one parses, logs the username,
                                    // requests shutdown and returns false without saving the
                                    // token.
                                    if (!isValidElement.GetBoolean())
                                    {
                                        string invalidSuffix = "";
                                        if (userElement.TryGetProperty("license_expiry_date", out JsonElement expDateAlt) && expDateAlt.ValueKind != JsonValueKind.Null &&
                                            DateTime.TryParse(expDateAlt.GetString(), out var expAlt))
                                        {
                                            invalidSuffix = $"\n\nLicense expired on: {expAlt:dd MMM yyyy}";
                                        }
                                        MessageBox.Show(
                                            "Your license is no longer valid." + invalidSuffix + "\n\nPlease contact your merchant to renew your license.",
                                            "License Invalid",
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Error);
                                        DatabaseService logDb = new DatabaseService();
                                        logDb.WriteLog("Login failed: License invalid for user " + creds.Username, "Warning", "Auth", null);
                                        // Shutdown is requested from inside the login callback
                                        // while the modal prompt is still open.
                                        Application.Current.Shutdown();
                                        return false;
                                    }
                                }

                                // Extract all user details as JSON
                                userDetails = userElement.GetRawText();
                                DatabaseService db = new DatabaseService();
                                // The profile is saved before the token. Both come from the same
                                // parsed reply.
                                db.SaveUserDetails(userDetails);
                            }
                            

                            // Save the access token
                            DatabaseService dbService = new DatabaseService();
                            // The access token is stored last, after the license check has passed;
                            // the next startup reads it back through the access_token setting.
                            dbService.SaveAccessToken(accessToken);

                            return true;
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Error parsing server response: " + ex.Message, "Authentication Error");
                            return false;
                        }
                    }
                    else
                    {
                        // Parse error message from API response
                        string errorMessage = GetUserFriendlyErrorMessage(response.StatusCode, content);
                        // The status code and the body are both passed on, so the message can use
                        // the server's own text. See GetUserFriendlyErrorMessage for the rules.
                        MessageBox.Show(errorMessage, "Authentication Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
                catch (TaskCanceledException)
                {
                    // HttpClient reports its 15-second timeout as TaskCanceledException. That
                    // clause comes before the HttpRequestException one, so a timeout gets the
                    // connection-timeout message.
                    MessageBox.Show("Request timed out. Please check your internet connection and try again.", "Connection Timeout");
                    return false;
                }
                catch (HttpRequestException ex)
                {
                    // DNS failures, refused connections and TLS errors arrive as
                    // HttpRequestException. Its message is shown alongside the generic advice.
                    MessageBox.Show("Network error: " + ex.Message + "\n\nPlease check your internet connection and API server.", "Network Error");
                    return false;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Unexpected error during authentication: " + ex.Message, "Authentication Error");
                    return false;
                }
            }
        }

        /// <summary>
        /// Parses API error response and returns user-friendly error message
        /// </summary>
        private string GetUserFriendlyErrorMessage(System.Net.HttpStatusCode statusCode, string json)
        {
            try
            {
                // Chooses the message by status code. Any parse or shape failure falls to the
                // catch below, which uses the status code alone.
                var jsonDoc = JsonDocument.Parse(json);
                
                // Handle 422 Unprocessable Entity (validation errors)
                if (statusCode == System.Net.HttpStatusCode.UnprocessableEntity)
                {
                    // For 422, the "errors" object is expected to map field names to arrays of
                    // strings. Enumerating anything else throws and ends in the fallback catch.
                    if (jsonDoc.RootElement.TryGetProperty("errors", out JsonElement errors))
                    {
                        var errorList = new List<string>();
                        
                        // Extract all field errors
                        foreach (JsonProperty field in errors.EnumerateObject())
                        {
                            // Messages are flattened in document order. For
                            // {"errors":{"email":["A"],"password":["B"]}}, the result is
                            // "Validation Error:\nA\nB".
                            foreach (JsonElement error in field.Value.EnumerateArray())
                            {
                                errorList.Add(error.GetString());
                            }
                        }
                        
                        // When "errors" exists but holds no messages, the result is just the
                        // "Validation Error:" heading and a newline.
                        return "Validation Error:\n" + string.Join("\n", errorList);
                    }
                    else if (jsonDoc.RootElement.TryGetProperty("message", out JsonElement message))
                    {
                        return message.GetString() ?? "Validation error occurred.";
                    }
                    return "Validation error occurred.";
                }
                
                // Handle 401 Unauthorized (invalid credentials)
                if (statusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    if (jsonDoc.RootElement.TryGetProperty("message", out JsonElement msg))
                    {
                        // For 401 and 403, the server's "message" text wins over the built-in
                        // wording, which is used only when the field is absent.
                        return msg.GetString();
                    }
                    return "Invalid email or password.";
                }
                
                // Handle 403 Forbidden (user disabled)
                if (statusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    if (jsonDoc.RootElement.TryGetProperty("message", out JsonElement msg))
                    {
                        return msg.GetString();
                    }
                    return "Access forbidden. Your account may be disabled.";
                }
                
                // Handle 500 Internal Server Error
                if (statusCode >= System.Net.HttpStatusCode.InternalServerError)
                {
                    // HttpStatusCode compares by number, so this covers every status from 500 up,
                    // for example 502 and 503. The body is ignored for these.
                    return "Server error. Please try again later or contact support.";
                }
                
                // Generic error message
                if (jsonDoc.RootElement.TryGetProperty("message", out JsonElement errMsg))
                {
                    // Any other status, such as 404 or 429, shows the server's "message" when one
                    // exists.
                    return errMsg.GetString();
                }
                
                // The enum's name is used when it has one, so 404 with no message gives "Error:
                // NotFound".
                return $"Error: {statusCode}";
            }
            catch
            {
                // If JSON parsing fails, return status code message
                if (statusCode >= System.Net.HttpStatusCode.InternalServerError)
                {
                    // Reached when the body is not JSON or has an unexpected shape. A 5xx status
                    // still gets the server-error wording.
                    return "Server error. Please try again later.";
                }
                // For example, a 404 with a plain-text body gives "Authentication failed with
                // status: NotFound".
                return $"Authentication failed with status: {statusCode}";
            }
        }

        /// <summary>
        /// Runs on the startup worker thread before any printer or template step. It prepares the
        /// plate-template collection, seeds missing plate formats and registration templates, and
        /// then records the start.
        /// </summary>
        private void InitializeDatabase()
        {
            DatabaseService db = new DatabaseService();
            // LiteDB creates collections lazily on first use, so seeding and template access work without explicit table creation.
            db.EnsurePlateTemplatesCollectionExists();
            // Both seeds run after the collection check. Their names say they only add what is
            // missing; the server sync later replaces whole stores.
            db.SeedPlateFormatsIfMissing();
            db.SeedRegistrationPlateTemplatesIfMissing();

            // Set the BSAU code
            db.SetAppSetting("BSAU_CODE", "NNP BS AU 145e");
            // The BSAU_CODE setting is overwritten with the same fixed value on every start, so a
            // value edited in the database lasts only until the next run.
            db.WriteLog("App Started", "Info", "Startup", null);
        }

        /// <summary>
        /// Goes through every printer installed on this computer and hands each to the database.
        /// Skipping printers that are already known is left to RegisterPrinterIfNeeded.
        /// </summary>
        private void ScanAndRegisterPrinters()
        {
            // Find the printers installed on this machine
            var printers = PrinterScanner.GetInstalledPrinters();

            DatabaseService db = new DatabaseService();
            // Registrations are never removed, so a printer uninstalled from Windows stays in the
            // database and is still warmed up later.
            foreach (var p in printers)
            {
                // Register each printer that is not yet known
                db.RegisterPrinterIfNeeded(p);
            }
        }

        // Printer warm-up methods to prevent first-print failures
        private void WarmUpAllPrinters()
        {
            // The whole warm-up is wrapped so that no failure, including a database error, can
            // stop startup. The outcome is written to the log as success and failure counts.
            try
            {
                var db = new DatabaseService();
                var allPrinters = db.GetAllPrinters();
                
                // Warm up each registered printer to ensure first-print reliability
                int successfulWarmUps = 0;
                int failedWarmUps = 0;
                
                // Each printer is tried on its own. A throw counts as a failure and the loop goes
                // on, so three printers with one unreachable log as "2 successful, 1 failed".
                foreach (var printer in allPrinters)
                {
                    try
                    {
                        // The printer is opened by its DisplayName, so this works only when that
                        // name matches the name Windows has installed the printer under.
                        if (WarmUpPrinter(printer.DisplayName))
                        {
                            successfulWarmUps++;
                        }
                        else
                        {
                            failedWarmUps++;
                        }
                    }
                    catch (Exception)
                    {
                        failedWarmUps++;
                        // Continue warming up other printers
                    }
                }
                
                // Log warm-up results
                db.WriteLog($"Printer warm-up completed: {successfulWarmUps} successful, {failedWarmUps} failed", "Info", "Startup", null);
            }
            catch (Exception ex)
            {
                // Log error but don't fail application startup
                try
                {
                    var db = new DatabaseService();
                    db.WriteLog("Printer warm-up error: " + ex.Message, "Error", "Startup", null);
                }
                catch
                {
                    // If even logging fails, continue without warm-up
                }
            }
        }

        /// <summary>
        /// Win32 spooler call that opens a printer by name and returns a handle. With CharSet.Auto,
        /// the Unicode entry point is used on current Windows. The null pDefault pointer asks for
        /// default access.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winspool.drv", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        /// <summary>
        /// Releases a handle from OpenPrinter. Every handle opened here is passed to it
        /// immediately.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Returns true only when the spooler gives back a handle for the name. An empty name, a
        /// failed open or any exception gives false.
        /// </summary>
        private static bool WarmUpPrinter(string printerName)
        {
            try
            {
                if (string.IsNullOrEmpty(printerName))
                    return false;

                // Open printer handle and immediately close it
                // This wakes up the printer driver and ensures it's responsive
                IntPtr hPrinter;
                // Opening a handle makes the spooler load the printer's driver. Closing it
                // straight away keeps no handle open past this call.
                if (OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                {
                    // ClosePrinter's result is not checked. Success is judged only by OpenPrinter.
                    ClosePrinter(hPrinter);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                // If warm-up fails, it's not critical - continue without it
                return false;
            }
        }

        /// <summary>
        /// Fetches templates from the server and syncs them to the local database
        /// </summary>
        private async Task FetchTemplatesFromServer()
        {
            // Never throws and never shows UI. Every outcome is only logged, and the local
            // registration templates are replaced only when the server returns a non-empty list.
            try
            {
                // The using block disposes ApiService when the fetch completes, on both the
                // success and the failure path.
                using (var apiService = new ApiService())
                {
                    var result = await apiService.FetchPlateTemplatesAsync();
                    
                    // A success with an empty or null list leaves the local store, including the
                    // seeded templates, untouched.
                    if (result.IsSuccess)
                    {
                        var db = new DatabaseService();
                        
                        // Check if we have valid templates to sync
                        if (result.Templates != null && result.Templates.Any())
                        {
                            // The old count is read before the replace so the log can record the
                            // change, for example "replaced 12 local templates with 30 from
                            // server".
                            int localCountBefore = db.CountRegistrationPlateTemplates();
                            // A wholesale replace: local templates that the server did not send
                            // are dropped.
                            db.ReplaceAllRegistrationPlateTemplates(result.Templates);
                            
                            db.WriteLog($"Startup registration template sync successful: replaced {localCountBefore} local templates with {result.Templates.Count} from server", "Info", "App", null);
                        }
                        else
                        {
                            db.WriteLog("Startup registration template fetch successful but no templates found on server", "Info", "App", null);
                        }
                    }
                    else
                    {
                        // Template fetch failed, log but don't show error (since this is startup)
                        var db = new DatabaseService();
                        // Failures are logged in three kinds: reauthentication needed,
                        // network-type messages matched by IsNetworkError, and anything else with
                        // the raw error text.
                        if (result.RequiresReauthentication)
                        {
                            db.WriteLog("Startup template fetch failed: authentication required", "Warning", "App", null);
                        }
                        else if (IsNetworkError(result.ErrorMessage))
                        {
                            db.WriteLog("Startup template fetch failed: network connectivity issue", "Warning", "App", null);
                        }
                        else
                        {
                            // Reached when the message matches none of the network phrases, or is
                            // null or empty.
                            db.WriteLog("Startup template fetch failed: " + result.ErrorMessage, "Warning", "App", null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log error but don't show to user (since this is startup)
                try
                {
                    // Logging is guarded a second time, so a database failure here also leaves
                    // startup running.
                    var db = new DatabaseService();
                    db.WriteLog("Startup template fetch exception: " + ex.Message, "Error", "App", null);
                }
                catch
                {
                    // If even logging fails, continue without it
                }
            }
        }

        /// <summary>
        /// Fetches plate templates from the server and syncs them to the local database
        /// </summary>
        private async Task FetchPhysicalPlateTemplatesFromServer()
        {
            // Same flow as the registration sync, but for physical plate templates. It also warns
            // the user when the sync could leave the application without plate templates.
            try
            {
                using (var apiService = new ApiService())
                {
                    var result = await apiService.FetchPhysicalPlateTemplatesAsync();
                    
                    // The empty-list warning shows on every successful fetch that returns nothing,
                    // whether or not local plate templates exist. The failure branches warn only
                    // when the local store is empty.
                    if (result.IsSuccess)
                    {
                        var db = new DatabaseService();
                        
                        // Check if we have valid physical plate templates to sync
                        if (result.PlateTemplates != null && result.PlateTemplates.Any())
                        {
                            // GetAllPlateTemplates loads the whole collection here just to count
                            // it.
                            int localCountBefore = db.GetAllPlateTemplates().Count;
                            db.ReplaceAllPlateTemplates(result.PlateTemplates);
                            
                            db.WriteLog($"Startup plate template sync successful: replaced {localCountBefore} local plate templates with {result.PlateTemplates.Count} from server", "Info", "App", null);
                        }
                        else
                        {
                            // An empty successful reply is logged at Error level and the local
                            // templates are kept.
                            db.WriteLog("CRITICAL: No plate templates received from server during startup sync - app functionality may be limited", "Error", "App", null);
                            MessageBox.Show(
                                "Warning: No plate templates were received from the server.\n\n" +
                                "The application may not function correctly without plate templates.\n\n" +
                                "Please check:\n" +
                                "1. Your internet connection\n" +
                                "2. The server is running and accessible\n" +
                                "3. Your account has proper permissions",
                                "No Plate Templates",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning
                            );
                        }
                    }
                    else
                    {
                        // Physical plate template fetch failed, log but continue (since this is startup)
                        var db = new DatabaseService();
                        // Same three-way log classification as the registration sync.
                        if (result.RequiresReauthentication)
                        {
                            db.WriteLog("Startup plate template fetch failed: authentication required", "Warning", "App", null);
                        }
                        else if (IsNetworkError(result.ErrorMessage))
                        {
                            db.WriteLog("Startup plate template fetch failed: network connectivity issue", "Warning", "App", null);
                        }
                        else
                        {
                            db.WriteLog("Startup plate template fetch failed: " + result.ErrorMessage, "Warning", "App", null);
                        }
                        
                        // Check if we have any existing templates to work with
                        int existingCount = db.GetAllPlateTemplates().Count;
                        // Existing local templates are enough to keep going silently. Only an
                        // empty store, for example on a first run whose fetch fails, brings up the
                        // warning box with the server's error text.
                        if (existingCount == 0)
                        {
                            MessageBox.Show(
                                "Warning: Could not sync plate templates from server and no local templates exist.\n\n" +
                                "Error: " + result.ErrorMessage + "\n\n" +
                                "The application may not function correctly.\n\n" +
                                "Please check your internet connection and try restarting the application.",
                                "Sync Failed - No Templates",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning
                            );
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log error but continue (since this is startup)
                try
                {
                    // Both the log write and the local count are inside this inner try. A failing
                    // database means no log and no box, and startup still continues.
                    var db = new DatabaseService();
                    db.WriteLog("Startup plate template fetch exception: " + ex.Message, "Error", "App", null);
                    
                    // Check if we have any existing templates to work with
                    int existingCount = db.GetAllPlateTemplates().Count;
                    // The exception message is shown only when no local templates are left to fall
                    // back on.
                    if (existingCount == 0)
                    {
                        MessageBox.Show(
                            "Critical Error: Could not sync plate templates from server.\n\n" +
                            "Exception: " + ex.Message + "\n\n" +
                            "The application requires plate templates to function.\n\n" +
                            "Please check your internet connection and try restarting the application.",
                            "Critical Error - No Templates",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error
                        );
                    }
                }
                catch
                {
                    // If even logging fails, continue without it
                }
            }
        }
        
        /// <summary>
        /// Identifies this PC to the portal, which counts seats by it (machine_hash), so it must
        /// stay the same across runs, reinstalls and updates: a hash of Windows' MachineGuid, or of
        /// the machine name when the registry cannot be read. Never throws, because two callers
        /// use it outside their try blocks.
        /// </summary>
        private static string GetMachineFingerprint()
        {
            // The machine name is the starting value, so any failure reading the registry below
            // still gives a usable id.
            string id = Environment.MachineName;
            try
            {
                // The 64-bit view, because a 32-bit process would otherwise read a redirected key
                // without the value.
                using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // An empty or non-string MachineGuid value keeps the machine-name fallback. A
                // missing key gives null through ?. and also keeps it.
                if (key?.GetValue("MachineGuid") is string guid && guid.Length > 0) id = guid;
            }
            catch { }
            // SHA-256 gives 32 bytes, so the result is always 64 lowercase hex characters, and the
            // raw MachineGuid or machine name never leaves the PC. The same input gives the same
            // hash on every run.
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id)));
        }

        /// <summary>
        /// Checks if an error message indicates a network connectivity issue
        /// </summary>
        private bool IsNetworkError(string? errorMessage)
        {
            // Null or empty messages are never treated as network errors; the caller then logs
            // them under the generic wording.
            if (string.IsNullOrEmpty(errorMessage))
                return false;

            string[] networkIndicators = {
                "network error",
                "no internet",
                "connection failed",
                "dns",
                "timeout",
                "unreachable",
                "connection refused",
                "network is unreachable",
                "name resolution failed",
                "connection timed out",
                "api url not configured",
                "network connectivity issue"
            };

            // A case-insensitive substring match on any phrase. "Request Timeout after 30s"
            // matches "timeout", and "DNS lookup failed" matches "dns". A missing API URL is
            // counted as a network issue too.
            return networkIndicators.Any(indicator => errorMessage.IndexOf(indicator, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
