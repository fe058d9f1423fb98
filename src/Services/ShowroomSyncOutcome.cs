namespace BRIREREL.Services;

/// <summary>
/// How a sync pass ended. Synced comes first: a successful pass never sets the outcome, so
/// it relies on the default.
/// </summary>
public enum ShowroomSyncOutcome { Synced, Offline, NeedsLogin, Unsupported, Disabled, Failed }
