namespace BRIREREL.Helpers.SignLibrary;

/// <summary>How a sign is drawn; Plain, the white board, is the default.</summary>
public enum SignStyle { Plain, Prohibition, Limit, Warning, Mandatory, SafeCondition, Information, Banner }
