/*
 * Gathers the licensing constants in one static class: product identity, refresh timing, code
 * lengths, the verification key, web endpoints, and the registry and file storage names.
 */
namespace Licensing;

/// <summary>
/// Application-wide constants.
/// </summary>
internal static class LicenseConfig
{
    public const string ProductName = "CD Design Nozzle Tags";
    /// <summary>
    /// The value is in hours, so 24 means one day between refreshes.
    /// </summary>
    public const int RefreshIntervalHours = 24;

    /// <summary>
    /// The stored and display lengths are separate constants even though both are 14, so either one
    /// can change without the other.
    /// </summary>
    public const int StoredCodeLength = 14;
    public const int DisplayCodeLength = 14;

    // License
    public const string ProductId = "cd-design-nozzle-tags-v1";
    public const string PurchaseUrl = "https://store.example/checkout/buy/PRODUCT_ID_PLACEHOLDER";
    /// <summary>
    /// The XML holds only a modulus and an exponent, so it carries no private key material.
    /// </summary>
    public const string PublicKeyXml = "<RSAKeyValue><Modulus>5TSaN2hQy0M3ntDk3tF4Ea9vzStUYtl+yYk3bdNj+pZzxmw0f3MvH6Zu4jkHTWy8BcY5puuAcCTFW7Oqmgait/ui9WtD+aBMNWWS1wwAEhu2/26E0PXLI53gHZ+cCpOYZzzeC2xeEi+JIJslDKXgxuQGXdp8/z8vKjwu13xsSshXH23HQXoN2vwcXrFD6OmpgdcCS/TMEf2nD3xVmn3VBzV419CvAky3EbZ+1jW7ymJSQw2D/NEm7vUYaVnL/xrMRyh4rW+W9sbFsZhxVFTwf/fD4LHvPnKoO1MmALv9iH+BAHt5eXRvZADlg6sWw/cWOz02f4+7WeSTciQmFm8rw5K3s43R1QfONV3jIkg4T6tP29cMw52s5VAJnJFH9RbIr4+AwvcA+HCezamNkrGKk90RfHU+PuXeYd+eDOgmXXTgh4gU57Ssqp/lB4XBMHm99q9HqmAqPw7kQ0RTQMKvxLx2LJqb7kICXNKyQsJGI/Nt+U37SRpuhqCZe8m+eovz</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    public const string PrivacyPolicyUrl = "https://tools.example/privacy.html";
    /// <summary>
    /// The doubled backslashes are C# string escapes, so the actual subkey path has single
    /// separators; it names no hive.
    /// </summary>
    public const string LicenseRegistryKey = "Software\\AlreNex\\NozzleTagsLicense";

    // License server
    public const string LicenseApiUrl = "https://tools.example/api/license/";

    // License storage
    public const string LicenseFileName = "license.dat";
    public const string StateName = "State";
    /// <summary>
    /// This path is relative, with no drive or root, and uses the same backslash escaping.
    /// </summary>
    public const string DataFolderPath = "AlreNex\\NozzleTags";
}
