namespace Licensing;

/// <summary>
/// License state options.
/// </summary>
internal enum LicenseStatus2
{
    /// <summary>
    /// As the first member, Inactive is the enum's default value of zero.
    /// </summary>
    Inactive,
    Active,
    Expired,
    Revoked
}
