using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using glacier_ui;
using Xunit;

public class ProfileTests
{
    private const string AK = "AKIDEXAMPLE";
    private const string SK = "wJalrXUtnFEMI/K7MDENG+bPxRfiCYEXAMPLEKEY";

    private static string Unique(string prefix)
    {
        return prefix + Guid.NewGuid().ToString("N");
    }

    [Fact]
    public void EveryAccountTypeIsMadeFromItsLabel()
    {
        foreach (AccountType t in Enum.GetValues(typeof(AccountType)))
        {
            if (t == AccountType.Unknown) continue;
            CloudAccount a = CloudAccount.Create(AccountTypeLabels.Instance.FromString(AccountTypeLabels.Instance.ToString(t)));
            Assert.Equal(t, a.Type);
            Assert.NotNull(a.DefaultRegionCode);
        }
        // An unknown label falls back to Unknown, which makes a Default account.
        AccountType unknown = AccountTypeLabels.Instance.FromString("no such label");
        Assert.Equal(AccountType.Unknown, unknown);
        Assert.Equal(AccountType.Default, CloudAccount.Create(unknown).Type);
    }

    [Fact]
    public void AddedProfilesAreListedFoundAndOneIsPickedAsCurrent()
    {
        CloudAccount a = CloudAccount.Create(AccountType.Default);
        CloudAccount b = CloudAccount.Create(AccountType.China);
        CloudAccount c = CloudAccount.Create(AccountType.GovCloud);
        a.DisplayName = Unique("a");
        b.DisplayName = Unique("b");
        c.DisplayName = Unique("c");
        CloudAccount before = ProfileManager.HasCurrent ? ProfileManager.Current : null;
        try
        {
            ProfileManager.AddProfile(a);
            ProfileManager.AddProfile(b);
            ProfileManager.Current = b;
            // Adding another profile keeps the chosen one current.
            ProfileManager.AddProfile(c);

            Assert.Contains(a, ProfileManager.Profiles);
            Assert.Contains(c, ProfileManager.Profiles);
            Assert.Same(b, ProfileManager.FindProfile(b.DisplayName));
            Assert.Null(ProfileManager.FindProfile(Unique("none")));
            Assert.Same(b, ProfileManager.Current);

            // The choice is written to the profile file.
            string file = Path.Combine(SettingsStore.AppDataFolder, "glacier.config");
            var doc = new XmlDocument();
            doc.Load(file);
            Assert.Equal(b.DisplayName, doc.DocumentElement.Attributes["currentItem"].Value);
        }
        finally
        {
            ProfileManager.SaveAll(ProfileManager.Profiles.Where(p => p != a && p != b && p != c).ToArray());
            if (before != null) ProfileManager.Current = before;
        }
    }

    /// <summary>An account as the profile file holds it, with the element names FromXml reads.</summary>
    private static XmlNode SavedAccount(int version, string accessEncrypted, string secretEncrypted)
    {
        var doc = new XmlDocument();
        XmlElement root = doc.CreateElement("account");
        Action<int, string> add = (id, text) =>
        {
            XmlElement e = doc.CreateElement(StringTable.Get(id));
            e.InnerText = text;
            root.AppendChild(e);
        };
        add(38454, ((int)AccountType.Default).ToString());
        add(38460, accessEncrypted);
        add(38446, secretEncrypted);
        add(38868, "saved");
        add(38457, "");
        add(38873, "");
        add(38855, version.ToString());
        doc.AppendChild(root);
        return root;
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void KeysDecryptOnlyUnderTheRegionNameTheyWereStoredWith(int version)
    {
        string access = CipherDispatcher.Encrypt(AK, "region-one", version);
        string secret = CipherDispatcher.Encrypt(SK, "region-one", version);
        Assert.NotEqual(AK, access);
        Assert.Equal(AK, CipherDispatcher.Decrypt(access, "region-one", version));
        Assert.NotEqual(AK, CipherDispatcher.Decrypt(access, "region-two", version));

        // A saved account holds only the ciphertext until it is decrypted under its region name.
        CloudAccount right = CloudAccount.FromXml(SavedAccount(version, access, secret));
        Assert.True(right.AreKeysMissing);
        right.RegionName = "region-one";
        int asked = 0;
        CloudAccount.DecryptEventHandler ask = (s, e) => { asked++; e.Cancel = true; };
        CloudAccount.DecryptRequested += ask;
        CloudAccount.KeysDecrypted += ask;
        try
        {
            Assert.True(right.TryToDecryptAccessKeys());
        }
        finally
        {
            CloudAccount.DecryptRequested -= ask;
            CloudAccount.KeysDecrypted -= ask;
        }
        Assert.Equal(0, asked);
        Assert.Equal(AK, right.AccessKey);
        Assert.Equal(SK, right.SecretKey);

        CloudAccount wrong = CloudAccount.FromXml(SavedAccount(version, access, secret));
        wrong.RegionName = "region-two";
        wrong.TryToDecryptAccessKeys();
        Assert.NotEqual(AK, wrong.AccessKey);
    }

    [Fact]
    public void KeysSetOnAnAccountFollowItsRegionName()
    {
        CloudAccount a = CloudAccount.Create(AccountType.Default);
        a.RegionName = "region-one";
        a.AccessKey = "  " + AK + " ";
        a.SecretKey = SK;
        // Changing the name re-encrypts the keys, so they decrypt under the new name.
        a.RegionName = "region-two";
        a.TryToDecryptAccessKeys();
        Assert.Equal(AK, a.AccessKey);
        Assert.Equal(SK, a.SecretKey);
    }

    [Fact]
    public void EnvironmentAccountReadsItsVariables()
    {
        int[] ids = { 37678, 40178, 40156 };
        Environment.SetEnvironmentVariable(StringTable.a(ids[0]), AK);
        Environment.SetEnvironmentVariable(StringTable.a(ids[1]), SK);
        Environment.SetEnvironmentVariable(StringTable.a(ids[2]), "TOKEN");
        try
        {
            CloudAccount a = CloudAccount.Create(AccountType.EnvironmentVariables);
            a.AccessKey = "ignored";
            Assert.Equal(AK, a.AccessKey);
            Assert.Equal(SK, a.SecretKey);
            Assert.Equal("TOKEN", a.Token);
            Assert.True(a.TryToDecryptAccessKeys());
        }
        finally
        {
            foreach (int id in ids) Environment.SetEnvironmentVariable(StringTable.a(id), null);
        }
    }

    [Fact]
    public void Ec2RoleAccountWithoutItsServiceHasNoKeys()
    {
        // Without the (hidden) service address no keys are found, and nothing is thrown.
        CloudAccount offline = CloudAccount.Create(AccountType.Ec2Role);
        Assert.Null(offline.AccessKey);
        Assert.True(offline.TryToDecryptAccessKeys());
    }

    [Fact]
    public void AnAccountWithABraceInAnImportedVaultNameIsWritten()
    {
        CloudAccount a = CloudAccount.Create(AccountType.Default);
        var item = new XmlItem("region", "{vault}", "123456789012");
        a.AddOption(item);
        Assert.Contains(item.ToXml(), a.ToXml());
    }

    [Fact]
    public void ACredentialsFileValueKeepsTheSeparatorsInIt()
    {
        // The hidden section markers and key/value separator ('s' here) come from the string table.
        string file = Path.GetTempFileName();
        File.WriteAllText(file, StringTable.a(48344) + StringTable.a(48350) + "\nkey s pass\n");
        try
        {
            var ini = new IniFile(file);
            Assert.Equal("pass", ini.GetValue(ini.SectionNames.Single(), "key"));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void ACurrentProfileIsSetWhileTheProfileFileIsMalformedWithoutBackup()
    {
        string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        string saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        CloudAccount before = ProfileManager.HasCurrent ? ProfileManager.Current : null;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            File.WriteAllText(Path.Combine(SettingsStore.AppDataFolder, "glacier.config"), "<config");
            CloudAccount a = CloudAccount.Create(AccountType.Default);
            ProfileManager.Current = a;
            Assert.Same(a, ProfileManager.Current);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            if (Directory.Exists(config)) Directory.Delete(config, true);
            if (before != null) ProfileManager.Current = before;
        }
    }

    [Fact]
    public void EveryRegionsBulkRateIsBelowItsStandardRate()
    {
        foreach (AccountType t in Enum.GetValues(typeof(AccountType)))
        {
            CloudAccount a = CloudAccount.Create(t);
            foreach (EndpointConfig r in a.Regions)
                Assert.True(a.GetServiceRate(Mode.Bulk, r.Region) < a.GetServiceRate(Mode.Standard, r.Region), t + " " + r.Region);
        }
    }
}
