/*
 * Exercises the offline licensing checks. Policy builds a default license and each test changes
 * one field to reach one refusal. The paths covered are the catalog check (ValidateConfiguration,
 * then Verify), the limits in ValidatePolicy, setup files read against the shipped trust, the
 * setup store's import and listing, and the customer catalog's binding to customer, authority and
 * company grants.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using MelteFen.Domain;
using MelteFen.Licensing;
using Xunit;

namespace MelteFen.Mac.Tests;

// No key is made and nothing is signed here: every license below is hand-made with a garbage signature.
public sealed class LicensingTests : IDisposable
{
    const string Customer = "6f1d2c3b-4a59-4e6f-8a7b-0c1d2e3f4a5b", Company = "0b8e7f6a-5d4c-4b3a-9f2e-1d0c9b8a7f6e";
    /// <summary>
    /// A per-instance temporary folder, deleted recursively by Dispose, holds the setup files, the
    /// store and the catalog written by the facts.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("meltefen-licensing-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    // A P-256 point whose X is a SHA-256 digest: a well-formed public key whose private key nobody knows.
    static readonly string UnheldKey = PointKey();
    /// <summary>
    /// The loop tries seed bytes n in turn. It hashes each one into an x coordinate and stops at
    /// the first x for which the curve equation has a square root, so the result is a valid point.
    /// </summary>
    static string PointKey()
    {
        BigInteger p = BigInteger.Parse("0FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF", NumberStyles.HexNumber);
        BigInteger b = BigInteger.Parse("05AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B", NumberStyles.HexNumber);
        for (byte n = 0; ; n++)
        {
            // The hash is read as an unsigned big-endian integer and reduced modulo p so it lies
            // in the field.
            BigInteger x = new BigInteger(SHA256.HashData([n]), true, true) % p;
            // rhs is x³ − 3x + b mod p, with p added back to keep it non-negative. ModPow with
            // exponent (p+1)/4 gives a candidate root y.
            BigInteger rhs = ((x * x * x - 3 * x + b) % p + p) % p, y = BigInteger.ModPow(rhs, (p + 1) / 4, p);
            // If y squared does not give rhs back, this x is not on the curve and the next seed is
            // tried.
            if (y * y % p != rhs) continue;
            // SubjectPublicKeyInfo: id-ecPublicKey, prime256v1, uncompressed point 04 || X || Y.
            byte[] spki = [.. Convert.FromHexString("3059301306072A8648CE3D020106082A8648CE3D03010703420004"), .. Bytes(x), .. Bytes(y)];
            return "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(spki) + "\n-----END PUBLIC KEY-----\n";
        }
        // Left-pads each coordinate to exactly 32 big-endian bytes. A value with leading zero
        // bytes would otherwise give a short, malformed point.
        static byte[] Bytes(BigInteger v) { byte[] raw = v.ToByteArray(true, true); return [.. new byte[32 - raw.Length], .. raw]; }
    }

    /// <summary>
    /// Builds the default license: one grant for the Company constant, with the issuer, key id and
    /// customer that the test configuration trusts. Callers change one of these to make a license
    /// the configuration must refuse.
    /// </summary>
    static OfflineLicense Policy(string issuer = "Provider", string keyId = "k1", string customer = Customer) =>
        new(1, OfflineLicenses.Purpose, issuer, keyId, customer, "Northwind Farms", 1, 1,
            new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero), null, [new CompanyGrant(Company, "Northwind", true, false)]);

    /// <summary>
    /// Wraps the license as base64 JSON next to a 64-byte signature that no key produced.
    /// Verification therefore reaches the signature and binding checks without anything being
    /// signed.
    /// </summary>
    static SignedOfflineLicense Unsigned(OfflineLicense license) =>
        new(Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(license)), Convert.ToBase64String(new byte[64]));

    [Fact]
    public void CatalogCheckChainRefusesLicensesWithoutATrustedSignature()
    {
        // customer-license.json as Program's --catalog-check reads it.
        string json = JsonSerializer.Serialize(new { ServiceUrl = "", Issuer = "Provider", PublicKeys = new Dictionary<string, string> { ["k1"] = UnheldKey },
            LocalTesting = false, Mode = "Offline", CustomerId = Customer, BundledLicense = Unsigned(Policy()) });
        // Deserialising from JSON reads the configuration the way a shipped file is read, rather
        // than building it through a constructor.
        var configuration = JsonSerializer.Deserialize<ClientConfiguration>(json)!;
        // The configuration itself passes, so the refusals that follow come from the license
        // alone.
        OfflineLicenses.ValidateConfiguration(configuration);
        // With issuer, key id and customer all matching, the license gets as far as the signature
        // check, which fails.
        Assert.Contains("signature is invalid", Assert.Throws<InvalidDataException>(() => OfflineLicenses.Verify(configuration.BundledLicense!, configuration)).Message);
        // A license differing in just one of key id, issuer or customer is refused as not for this
        // app, not as a bad signature.
        foreach (var other in new[] { Policy(keyId: "k2"), Policy(issuer: "Another provider"), Policy(customer: Guid.NewGuid().ToString()) })
            Assert.Contains("not for this customer app", Assert.Throws<InvalidDataException>(() => OfflineLicenses.Verify(Unsigned(other), configuration)).Message);
    }

    [Fact]
    public void PolicyRefusesLicensesOutsideTheirLimits()
    {
        // The unmodified policy passes, so each failure below comes only from its single change.
        // The third case raises the limit to two and duplicates the grant with an upper-cased id,
        // so only the case-insensitive duplicate is wrong.
        OfflineLicenses.ValidatePolicy(Policy());
        CompanyGrant second = new(Guid.NewGuid().ToString(), "Second", true, false);
        foreach (var bad in new[]
        {
            Policy() with { Companies = [Policy().Companies[0], second] },                 // more companies than the limit
            Policy() with { ExpiresUtc = Policy().IssuedUtc },                               // expires when issued
            Policy() with { CompanyLimit = 2, Companies = [Policy().Companies[0], Policy().Companies[0] with { Id = Company.ToUpperInvariant() }] },
            Policy() with { Companies = [new CompanyGrant(Company, "Northwind", true, true)] }, // released yet active
        })
            Assert.Throws<InvalidDataException>(() => OfflineLicenses.ValidatePolicy(bad));
    }

    [Fact]
    public void SetupCheckChainRefusesSetupsWithTheShippedPlaceholderTrust()
    {
        // The shipped trust opens the customer chooser, yet no license passes it.
        CustomerProviderTrust trust = CommonCustomerSetup.ReadTrust(Path.Combine(AppContext.BaseDirectory, "provider-trust.json"));
        string Setup(string keyId)
        {
            // Each key id gets its own setup file, issued under the shipped trust's issuer and
            // carrying the unsigned license.
            string path = Path.Combine(_dir, keyId + ".ptisetup");
            File.WriteAllText(path, JsonSerializer.Serialize(new CustomerSetupDocument(1, Unsigned(Policy(trust.Issuer, keyId)), null)));
            return path;
        }
        // Single requires the shipped trust to hold exactly one key id. A setup naming that key
        // fails with ArgumentException, while an unknown key id fails with InvalidDataException.
        Assert.Throws<ArgumentException>(() => CommonCustomerSetup.Read(Setup(trust.PublicKeys.Keys.Single()), trust)); // no usable key
        Assert.Throws<InvalidDataException>(() => CommonCustomerSetup.Read(Setup("provider-key"), trust));              // not a trusted key
    }

    [Fact]
    public void SetupStoreRefusesUnconfirmedImportsAndListsNoUnverifiedSetup()
    {
        // A trust built on the key nobody holds, so no setup imported under it can verify.
        CustomerProviderTrust trust = new(1, "Provider", new() { ["k1"] = UnheldKey });
        var signed = Unsigned(Policy());
        // The review is built directly, not through Read, so the store's own rules are tested in
        // isolation.
        ReviewedCustomerSetup review = new(new CustomerSetupDocument(1, signed, null),
            new ClientConfiguration("", "Provider", trust.PublicKeys, false, "Offline", Customer, signed), Policy(), 0, 0);
        CustomerSetupStore store = new(_dir, trust);
        // Without confirmation the import throws and must leave the store folder empty.
        Assert.Throws<InvalidOperationException>(() => store.Import(review, false));
        Assert.Empty(Directory.GetFileSystemEntries(_dir));
        store.Import(review, true);
        // A confirmed import writes one folder, yet List returns nothing, because the stored
        // setup's signature does not verify against the trust.
        Assert.Single(Directory.GetDirectories(_dir));
        Assert.Empty(store.List());
    }

    [Fact]
    public void CatalogReadChecksCustomerAuthorityAndCompanies()
    {
        // The authority is a 64-character value. A different value of the same length must be
        // refused, so the check is not merely on length.
        string path = Path.Combine(_dir, "customer-products.json"), authority = new('a', 64);
        File.WriteAllText(path, JsonSerializer.Serialize(new CustomerProductCatalog(1, Customer, authority,
            [new Product { Id = 1, LicensedCompanyId = Company, Name = "Roma Tomatoes", Commodity = "TOMATOES", Brand = "Northwind" }],
            [new ProductConfiguration { ProductId = 1, PackSize = "25 lb carton", Gtin = "00012345678912", CountryOfOrigin = "USA" }])));
        CompanyGrant[] grants = Policy().Companies;
        // Read succeeds with the matching customer, authority and grants. Each of the three calls
        // that follow changes one of these and expects InvalidDataException.
        var catalog = CustomerProductCatalog.Read(path, Customer, authority, grants);
        Assert.Equal((1, 1), (catalog.Products.Length, catalog.Packs.Length));
        Assert.Throws<InvalidDataException>(() => CustomerProductCatalog.Read(path, Guid.NewGuid().ToString(), authority, grants));
        Assert.Throws<InvalidDataException>(() => CustomerProductCatalog.Read(path, Customer, new string('b', 64), grants));
        // A grant list that lacks the product's licensed company is refused as well.
        Assert.Throws<InvalidDataException>(() => CustomerProductCatalog.Read(path, Customer, authority, [new CompanyGrant(Guid.NewGuid().ToString(), "Other", true, false)]));
    }
}
