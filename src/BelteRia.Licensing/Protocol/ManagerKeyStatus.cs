namespace BelteRia.Licensing.Protocol;

/// <summary>The manifest's status of a manager signing key; the names match the wire values in lower case.</summary>
public enum ManagerKeyStatus
{
    Active,
    Retired,
    Revoked,
}
