/// <summary>
/// Holds three fixed string constants, named as the modulus and exponent of a public key and as a
/// signature, with no methods. Being internal const, they are visible only inside this assembly and
/// are baked in at compile time. The modulus and signature strings are long blocks of base64-style
/// characters, so any reader must decode them before use.
/// </summary>
internal static class ManifestTrust
{
    internal const string Modulus = "mx8McIzaPVoAnoeoaJAw8Fac9n9Bw6qyv0L5FkGfoMOnFUjjKdpJfXbQLycXND/5ZfpZKpRBDJtwYOtVq1KCJ/3ljd0mTz9RjmN4Z49ybBfcM/oZv3zmQswK8eaN/H0xLgqjNCQy8QmWjuss9MLKUomv7KgskoQY+D+VoO0WDUVgWhxBfk12mFW7SjCepoe8yTdj53Tq6lpEYBKV8Alf31YLAWALZM/GzvZ9Tw4WRXC5EJUyhVAwaUgAyWZKvIBTNt0aO2VflYA13LyLllDnqqCplpwoxTTPrU0ZbAajFlW1ubQzrFxkIthPBnZUtUr7VaZxTRHmOxF0aJ9iS2vuCV1xonR/Q/r/9RE05cBhIXmEp2JXMcjTioiPtqaU2Q/d8T44M2KRGJW05D494Y/P3gMYG7JDRSQAuWlCkZfgTr1dwFenyh05VLjmUsGRMffLaelgOxVB4nSUlFw5sPQib9Om4h1J1XRZyO9zi1tKpg3Kvra/NunOQp0MoIEPxQIt";
    internal const string Exponent = "AQAB";
    internal const string Signature = "MuWcdkwMmc+0R+YX3jTm2gv0IexCieO6B5QnDviBDBjFUF30JyUMRPtOetN6VFJyz1OmbS/ctwzZsVnzk6lmgD4h6JAnLIz3CPI8lsA1e3voP9LRELiwmGFgfio56c58kn6eitqogEBPi0UvkAkCp3wjG5E5SGKkwClkDMMW6KArHL4eUwGsz9IGOt3eXNx6SlfJS5/l7YXNH5yI+x23ZfvmwGF7xsJoSK1yloZR/kfAfCw2554ZywOWWQc/Mmv6KmGdpr0jU0rpLSokr8idXCNZDCnKk7tm55D9Yp1vjK+NqWbAyAH6sWGDUj5B75YspKsjBgY3zAZxDWO8bh8mH0HkzaJGMKHXNqBwelwZXXM/e36onAcsbONFnYQI43BwIhALNuEWDhfJapqsfI5f1SfEOUve0WrKw5BYTDR7SppcNAxSEK+39ycByWFkRarTLl78JjdXN6XiakuwO/7+u2+KSnEhb/c5e+GxHWD48JiWVGCNLspvdQrOO7rfqABM";
}
