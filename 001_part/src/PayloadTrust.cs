using System.Security.Cryptography;

internal static class PayloadTrust
{
    /// <summary>
    /// Lowercase hex, 64 characters, so each hash is 32 bytes.
    /// </summary>
    internal const string ExpectedManifestHash =
        "7cee4c8df5d97b32a704eb667a6238a8dc710adf9e6d0fc2870faf3f2534e61f";
    internal const string ExpectedPayloadHash =
        "cfe130e6a8be5d54c7ec800204c6d5d564a11c9de95b335f37b7b449ca5df67b";
}
