using System.Security.Cryptography;

/// <summary>
/// Modulus and Exponent together form the public key, and Signature was made over the manifest with
/// the matching private key, so replacing the key means replacing all three together.
/// </summary>
internal static class ManifestTrust
{
    internal const string Modulus = "qW7wmst8W2qRshu9OWOmCgp4ae0ZDnfQDxzkuOvpwPU8TiPGY4GZrEMZ9//09bi2EXBHcUvVAt9IkLWPMMWoXWUjBhBOejKQymGTr75wVVJSHdOTo7z09UMVovtt4SSEDv0E2d0ocgl4dg+PKtSfhFijSZTdOQLiUNb/s7PBxDErWx1kwGU0WD6GwipZD0ginpKd+INbqO4dtj2lu6jYOrq+WwQsoWpBGnfN6KgSfdDJZRcNNxfntoslEufC5WvIsUU5wkucuLoIOijHUYiEPgCUWr/VakX10MX0UESiHDV7jOMM9FDQ7eoCl8BMYny/02HatYJmeZRre3t6hrqbe2+3g+4CLl0VamDBztbtjKwQkgvNx4jcc6+Iqqw7e/50fOou9GOvLHsFpRt4q0xL1oPZvWzMNx9mQJ9Df02VWQ/sJyzVYadehTrNFsXtxJSxAIudAgju2jd9kH2FlaXotdpRyH57UBZ70Vwubb9KUekCO3/4zxpFJjRrUMM9o081";
    internal const string Exponent = "AQAB";
    /// <summary>
    /// Stored as Base64 text, like the key parts.
    /// </summary>
    internal const string Signature = "mMgrBbtRfkdrAhszmyM+wQYuDZooq8ohJ0JaaZykmdEpZWP98RedGFd0h5lVNTLjZoZpJMonWr1xZk0utX9TT5YehzfT2qFcDyuYhvshNvh+cMDUfD6oK92Qo/6IDmuAntZXaL5r+4A6eIgSoIaMupr+dLl8e6fGfIM6PccUoXNwH0Sv2Tei159yYDJp6d//EUW7BgjtolV0rNPpAzbCOAGs/iTkfebB1HUgHCH+xFifskBKzBfyUGZEwBqwesSQgHAhKYPn33S+/GwrQOWeNgQNNnpR62jVmGuSGs6gk3hwoyVTIOL8r/u0lLrvkNhgILawDeacDB0kkT8XqUohgDSfINcT/vgGVw02bsqyoudEZ/avCSS4vMdo88Ui1j97L99v9aFu1ZwmcLtmZeMZ3aPv93RrWmYGX9aVYkAZt569jhqUmrYDg6wOE7OvkE1f/rhDI3yzxz0XZ6SO7phrK9U2PBecDxVIwdMTawvN1/oeQ331vMqGIz+4hH24hdMB";
}
