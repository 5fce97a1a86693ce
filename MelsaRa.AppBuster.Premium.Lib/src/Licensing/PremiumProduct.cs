namespace MelsaRa.AppBuster.Premium.Lib.Licensing;

/// <summary>
/// How the Premium Edition product identifies itself towards the license service.
/// </summary>
public static class PremiumProduct
{
    /// <summary>
    /// The public key that verifies Premium license blocks.
    /// </summary>
    public const string PublicKey = "<RSAKeyValue><Modulus>znwn0csbOQ51L+oaL68nkhwzpVmgiStLXEYAAZBicklTgmmXkStBmxhlDZV7ZvaG9E2A3ob9ZmfKofFKlpnrVZwoBi3Gg6syzjiJ8iysoyV0nLv7OBsuP7ZmEww3HxKw3nwqUwzk8Ci57gKKZlLjifAAnXBo6QOL3P+ulZXVmA/HqnHT8HCjeyct5nAO17eGV05Czkr6gRwJJB3xpgCHvRM32e3PRA7sEx+f86w0mAzTMMwgAd6JwjHSH34cYV/BD6IqipPU5XjHY5NjqPBRA2ty7dSnVFxZuDH5Wd84dAB5RNGpS3AZoh02xYwWauwAfI3l44ajgFjUvkJOlPyxvrmdJ4UdrY5NboNDkt3fU8HbwFmXMMbDWVrb4WBgABeo2YUa4fm+20YsrtFORYjp10nX4V2MvM6qY96cFQ/5Oy9hg5ePlxn5i4gmAVLOjJwfGgIW9UYHEmfoHRh8SOpXSEORECK+6DKwZhOZXXUjgg+b0YC8t52NDQS0ReDXyXAavk/XGVffk08URsN4iINMHhFRewsEvSmyfzdQ4UzC5eIDRadaR236QxmrAM2aL2kBWpv+rglQhg2NkdngROMz75qPg6QylR3E5Q5X3C6euNlgnjvDblB6M4mNpDDoh1AGAArdqNWx8FbdxS1C8pTOBQPMDVymKP2XoSAVZx/slzU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>File name of the stored license.</summary>
    public const string LicenseFileName = "OOAppBusterPE.lic";

    /// <summary>
    /// Whether a public key is set, so the license service can be asked.
    /// </summary>
    public static bool IsConfigured => !string.IsNullOrWhiteSpace(PublicKey);

    /// <summary>Product ID on the license server.</summary>
    public static readonly Guid ProductID = new("602bd7b8-b34c-4e89-8fdc-437fb68f6507");
}
