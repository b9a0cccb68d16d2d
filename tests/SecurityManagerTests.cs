/*
 * Checks SecurityManager's encryption, keyed hashes and hex helpers against the framework's own
 * HMAC classes, keyed with the validation key that Config.Get<SecurityConfig> returns. Non-public
 * members, ComputeSha256Hash and the HmacSha256Unmanaged type, are reached through reflection. Key
 * generation is checked in throwaway AppDomains over a temporary application folder. One domain
 * encrypts and reports the keys it made, the test inspects the saved config, and a second domain
 * must decrypt with the keys it reads back.
 */
using System;
using System.IdentityModel.Tokens;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel.Security;
using System.Text;
using System.Xml.Linq;
using Telerik.Platform.Core;
using Telerik.Security;
using Telerik.Security.Authentication;
using Telerik.Security.Configuration;
using Xunit;

public class SecurityManagerTests
{
    // The keys of App_Data/Configuration/SecurityConfig.config: set there, so this AppDomain never
    // generates keys, whichever test touches SecurityManager first.
    private static byte[] ValidationKey => SecurityManager.HexToByte(Config.Get<SecurityConfig>().ValidationKey);

    [Fact]
    public void EncryptedDataDecryptsBackWithAFreshSaltEachTime()
    {
        // The text mixes non-ASCII letters with an ampersand, so a round trip that lost UTF-8
        // characters or escaped the '&' would not compare equal.
        var text = "Grüße & 42";
        var cipher = SecurityManager.EncryptData(text);
        // Two encryptions of the same text must differ, so the output is not a fixed function of
        // text and key.
        Assert.NotEqual(cipher, SecurityManager.EncryptData(text));
        Assert.Equal(text, SecurityManager.DecryptData(cipher));

        // 1001 bytes is not a multiple of 8 or 16, and the fixed seed makes any failure
        // repeatable. This checks the byte[] overloads.
        var bytes = new byte[1001];
        new Random(1).NextBytes(bytes);
        Assert.Equal(bytes, SecurityManager.DecryptData(SecurityManager.EncryptData(bytes)));
    }

    [Fact]
    public void Sha1HashIsHmacSha1UnderTheValidationKey()
    {
        var data = Encoding.UTF8.GetBytes("data");
        // The reference is HMACSHA1 keyed with the same validation key, so ComputeSha1Hash must be
        // exactly that keyed MAC and not a bare SHA-1.
        using (var expected = new HMACSHA1(ValidationKey))
            Assert.Equal(expected.ComputeHash(data), SecurityManager.ComputeSha1Hash(data));
    }

    [Fact]
    public void RandomKeyIsUpperCaseHexThatHexToByteReads()
    {
        // Sixteen random bytes give 32 hex characters, two per byte, all uppercase.
        var key = SecurityManager.GetRandomKey(16);
        Assert.Matches("^[0-9A-F]{32}$", key);
        Assert.NotEqual(key, SecurityManager.GetRandomKey(16));
        // BitConverter.ToString writes uppercase pairs joined by '-', so stripping the dashes must
        // give back the original key if HexToByte reads it correctly.
        Assert.Equal(key, BitConverter.ToString(SecurityManager.HexToByte(key)).Replace("-", ""));
        // Lowercase and mixed case are accepted too: "00ab7F" reads as 0x00, 0xAB, 0x7F.
        Assert.Equal(new byte[] { 0x00, 0xAB, 0x7F }, SecurityManager.HexToByte("00ab7F"));
    }

    [Fact]
    public void Sha256HashIsHmacSha256UnderTheValidationKeyWithinAndPastOneBlock()
    {
        // ComputeSha256Hash is static and non-public, so the overload that takes one byte[] is
        // picked by reflection.
        var compute = typeof(SecurityManager).GetMethod("ComputeSha256Hash", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(byte[]) }, null);
        using (var expected = new HMACSHA256(ValidationKey))
        {
            // Three bytes fit inside one 64-byte SHA-256 block, while 200 bytes run past it. Both
            // must match the framework HMAC.
            foreach (var data in new[] { new byte[] { 1, 2, 3 }, Encoding.UTF8.GetBytes(new string('x', 200)) })
                Assert.Equal(expected.ComputeHash(data), (byte[])compute.Invoke(null, new object[] { data }));
        }
    }

    [Fact]
    public void HmacSha256WithKeyLongerThanABlockMatchesHmacSha256()
    {
        // A 100-byte key is longer than SHA-256's 64-byte block, so HMAC has to hash the key
        // first. The 130 bytes of data also span more than one block.
        var key = new byte[100];
        new Random(2).NextBytes(key);
        var data = Encoding.UTF8.GetBytes(new string('y', 130));
        // The type is looked up by name in SecurityManager's assembly. With throwOnError true, the
        // test fails here if the type is absent. It is built with the key and used as a plain
        // HashAlgorithm.
        var type = typeof(SecurityManager).Assembly.GetType("Telerik.Security.HmacSha256Unmanaged", true);
        using (var mac = (HashAlgorithm)Activator.CreateInstance(type, new object[] { key }))
        using (var expected = new HMACSHA256(key))
            Assert.Equal(expected.ComputeHash(data), mac.ComputeHash(data));
    }

    [Fact]
    public void AutoKeysAreMadeOnFirstUseSavedAndUsedFromThenOn()
    {
        // No SecurityConfig file: both keys are "Auto".
        var root = NewApplicationFolder(null);
        try
        {
            // The first domain reports "cipher validationKey decryptionKey", so the split relies
            // on the cipher text holding no space.
            var first = RunInNewDomain(root, EncryptSecret, null).Split(' ');
            var saved = SavedConfig(root);
            // 128 hex characters make a 64-byte validation key, and 64 make a 32-byte decryption
            // key.
            Assert.Matches("^[0-9A-F]{128}$", (string)saved.Attribute("validationKey"));
            Assert.Matches("^[0-9A-F]{64}$", (string)saved.Attribute("decryptionKey"));
            Assert.Equal((string)saved.Attribute("validationKey"), first[1]);
            Assert.Equal((string)saved.Attribute("decryptionKey"), first[2]);

            // A new start reads the saved keys: it decrypts what the first one made and keeps the file.
            Assert.Equal("secret", RunInNewDomain(root, DecryptSecret, first[0]));
            // Identical serialized roots show that the second start did not rewrite the keys.
            Assert.Equal(saved.ToString(), SavedConfig(root).ToString());
        }
        finally
        {
            // Recursive delete removes the copied assemblies and the config, and it runs even when
            // an assertion fails.
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Runs inside the new domain as a CrossAppDomainDelegate. The result goes back as a string in
    /// the domain data slot "out".
    /// </summary>
    private static void EncryptSecret()
    {
        var cipher = SecurityManager.EncryptData("secret");
        var config = Config.Get<SecurityConfig>();
        AppDomain.CurrentDomain.SetData("out", cipher + " " + config.ValidationKey + " " + config.DecryptionKey);
    }

    private static void DecryptSecret()
    {
        // Reads the cipher that RunInNewDomain stored under "in" before the callback.
        AppDomain.CurrentDomain.SetData("out", SecurityManager.DecryptData((string)AppDomain.CurrentDomain.GetData("in")));
    }

    // An application folder with this folder's assemblies and the given SecurityConfig file (none if null).
    private static string NewApplicationFolder(string securityConfig)
    {
        // A dashless GUID gives each run its own folder under the temp path.
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "App_Data", "Configuration"));
        // Every DLL is copied so the new domain, based at root, can load SecurityManager and its
        // dependencies from there.
        foreach (var dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            File.Copy(dll, Path.Combine(root, Path.GetFileName(dll)));
        if (securityConfig != null)
            File.WriteAllText(Path.Combine(root, "App_Data", "Configuration", "SecurityConfig.config"), securityConfig);
        return root;
    }

    private static XElement SavedConfig(string root)
    {
        return XDocument.Load(Path.Combine(root, "App_Data", "Configuration", "SecurityConfig.config")).Root;
    }

    // SecurityManager's static constructor runs once per AppDomain: each start gets a new one.
    private static string RunInNewDomain(string root, CrossAppDomainDelegate callback, string input)
    {
        // The test relies on SecurityConfig being read from and saved to the App_Data folder under
        // ApplicationBase.
        var domain = AppDomain.CreateDomain("start", null, new AppDomainSetup { ApplicationBase = root });
        try
        {
            // Set before DoCallBack so the callback can read it. It stays null for EncryptSecret.
            domain.SetData("in", input);
            domain.DoCallBack(callback);
            return (string)domain.GetData("out");
        }
        finally
        {
            // Unloading in finally drops the domain even when the callback throws.
            AppDomain.Unload(domain);
        }
    }
}
