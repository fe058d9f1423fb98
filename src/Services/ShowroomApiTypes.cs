/*
 * Holds an exception that pairs a ShowroomApiErrorKind with an optional HTTP status and an
 * optional RemoteDesign, and immutable records for design metadata, a design with its JSON text, a
 * summary with missing-image strings, an upload answer with URL and headers, and a map of download
 * URLs with the hashes left missing.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace BRIREREL.Services;

public enum ShowroomApiErrorKind
{
    Auth,
    Network,
    BadResponse,
    Conflict,
    Unauthorized,
    Disabled,
    NotFound,
    Unsupported,
    QuotaExceeded,
    UploadRejected,
    Validation,
    StorageUnavailable,
    Offline,
    Server,
}

public class ShowroomApiException : Exception
{
    public ShowroomApiErrorKind Kind { get; }
    public HttpStatusCode? StatusCode { get; }
    /// <summary>
    /// The constructor does not set this; only an object initializer can, so it stays null unless
    /// the code that throws supplies it.
    /// </summary>
    public RemoteDesign? ServerVersion { get; init; }

    public ShowroomApiException(ShowroomApiErrorKind kind, string message,
        HttpStatusCode? statusCode = null, Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
        StatusCode = statusCode;
    }
}

public sealed record RemoteDesignSummary(
    string Guid,
    string Name,
    double WidthMm,
    double HeightMm,
    DateTime UpdatedAtUtc,
    bool Deleted);

/// <summary>A design as the portal reports it: metadata plus the full <c>.spd</c>
/// JSON text.</summary>
public sealed record RemoteDesign(RemoteDesignSummary Summary, string DataJson);

public sealed record PutDesignResult(
    RemoteDesignSummary Summary,
    IReadOnlyList<string> MissingImages);

public sealed record PresignResult(
    bool Exists,
    string UploadUrl,
    IReadOnlyDictionary<string, string> Headers);

public sealed record DownloadUrls(
    IReadOnlyDictionary<string, string> Urls,
    IReadOnlyList<string> Missing);
