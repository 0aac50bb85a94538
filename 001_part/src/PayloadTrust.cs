/// <summary>
/// Both values are 64 lowercase hexadecimal characters, so any comparison against them must produce
/// lowercase hex or ignore case.
/// </summary>
internal static class PayloadTrust
{
    internal const string ExpectedManifestHash =
        "a4ba014a05c3a21a0d8a3b7219b92497ef61e4040754e2c07d7dcbd6055dc84e";
    internal const string ExpectedPayloadHash =
        "7a27fe98acb5a63eb3dcdefa22e559cee8bcca271c492184d80bf690cc4f9d22";
}
