/*
 * Defines the account kinds the program can choose from, and where each one gets its regions and
 * credentials. DefaultAccount, ChinaAccount, OsakaLocalAccount and GovCloudAccount differ only in
 * the fixed region table their Regions property returns. ChinaAccount's entries are EndpointRegion
 * objects, whose API address is built from the region value. Ec2RoleAccount,
 * EnvironmentVariablesAccount and ConfigFileAccount keep DefaultAccount's table but take the
 * access key, secret key and token from an HTTP metadata address, environment variables, or an INI
 * profile. Each of these refreshes lazily inside its credential getters, so callers only read
 * properties and never call a load step first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;

/// <summary>
/// Account kind that serves a fixed table of twenty regions; the three credential-source kinds
/// below inherit this table.
/// </summary>
public class DefaultAccount : CloudAccount
{
    public override glacier_ui.AccountType Type
    {
        get
        {
            return glacier_ui.AccountType.Default;
        }
    }

    /// <summary>
    /// Returns the instance's own array, not a copy.
    /// </summary>
    public override EndpointConfig[] Regions
    {
        get
        {
            return this.regions;
        }
    }

    /// <summary>
    /// Each entry takes a region value, a display value and three rates. In every row the first
    /// rate is three times the second, for example 0.036 and 0.012.
    /// </summary>
    private EndpointConfig[] regions = new EndpointConfig[]
    {
        new EndpointConfig(StringTable.a(38837), StringTable.a(38819), new float[]
        {
            0.03f,
            0.01f,
            0.0025f
        }),
        new EndpointConfig(StringTable.a(38741), StringTable.a(38723), new float[]
        {
            0.03f,
            0.01f,
            0.0025f
        }),
        new EndpointConfig(StringTable.a(38732), StringTable.a(38778), new float[]
        {
            0.033f,
            0.011f,
            0.00275f
        }),
        new EndpointConfig(StringTable.a(38674), StringTable.a(38680), new float[]
        {
            0.03f,
            0.01f,
            0.0025f
        }),
        new EndpointConfig(StringTable.a(38671), StringTable.a(38708), new float[]
        {
            0.036f,
            0.012f,
            0.003f
        })
        {
            // One of four entries in this table that set IsReady; the others leave it at whatever
            // EndpointConfig gives it.
            IsReady = true
        },
        new EndpointConfig(StringTable.a(38697), StringTable.a(37079), new float[]
        {
            0.036f,
            0.012f,
            0.003f
        })
        {
            IsReady = true
        },
        new EndpointConfig(StringTable.a(37070), StringTable.a(37115), new float[]
        {
            0.036f,
            0.012f,
            0.003f
        }),
        new EndpointConfig(StringTable.a(37101), StringTable.a(37022), new float[]
        {
            0.033f,
            0.011f,
            0.00275f
        }),
        new EndpointConfig(StringTable.a(37041), StringTable.a(37026), new float[]
        {
            0.036f,
            0.012f,
            0.003f
        }),
        new EndpointConfig(StringTable.a(36953), StringTable.a(36938), new float[]
        {
            0.036f,
            0.012f,
            0.003f
        }),
        new EndpointConfig(StringTable.a(36988), StringTable.a(36973), new float[]
        {
            0.033f,
            0.011f,
            0.00275f
        }),
        new EndpointConfig(StringTable.a(36864), StringTable.a(36915), new float[]
        {
            0.033f,
            0.011f,
            0.00275f
        }),
        new EndpointConfig(StringTable.a(36898), StringTable.a(36909), new float[]
        {
            0.036f,
            0.012f,
            0.003f
        }),
        new EndpointConfig(StringTable.a(37342), StringTable.a(37316), new float[]
        {
            0.03f,
            0.01f,
            0.0025f
        }),
        new EndpointConfig(StringTable.a(37367), StringTable.a(37373), new float[]
        {
            0.0315f,
            0.0105f,
            0.0026f
        }),
        new EndpointConfig(StringTable.a(37353), StringTable.a(37270), new float[]
        {
            0.036f,
            0.012f,
            0.003f
        })
        {
            IsReady = true
        },
        new EndpointConfig(StringTable.a(37251), StringTable.a(37257), new float[]
        {
            0.0315f,
            0.0105f,
            0.0026f
        }),
        new EndpointConfig(StringTable.a(37302), StringTable.a(37283), new float[]
        {
            0.03f,
            0.01f,
            0.0025f
        }),
        new EndpointConfig(StringTable.a(37292), StringTable.a(37209), new float[]
        {
            0.033f,
            0.011f,
            0.00275f
        })
        {
            IsReady = true
        },
        new EndpointConfig(StringTable.a(37235), StringTable.a(37241), new float[]
        {
            0.042f,
            0.014f,
            0.004f
        })
    };
}
/// <summary>
/// Region entry whose API address is the Region value placed between two fixed table strings,
/// replacing the address EndpointConfig would give.
/// </summary>
public class EndpointRegion : EndpointConfig
{
    public override string ApiEndpoint
    {
        get
        {
            return StringTable.a(37143) + this.Region + StringTable.a(37150);
        }
    }

    /// <summary>
    /// Passes all three arguments to EndpointConfig unchanged.
    /// </summary>
    public EndpointRegion(string regionCode, string displayName, float[] rates) : base(regionCode, displayName, rates)
    {
    }
}
public class ChinaAccount : CloudAccount
{
    public override glacier_ui.AccountType Type
    {
        get
        {
            return glacier_ui.AccountType.China;
        }
    }

    public override EndpointConfig[] Regions
    {
        get
        {
            return this.regions;
        }
    }

    /// <summary>
    /// Typed as EndpointRegion[] so each entry uses the ApiEndpoint override. Array covariance lets
    /// Regions return it as EndpointConfig[], but storing a plain EndpointConfig through that
    /// reference throws ArrayTypeMismatchException.
    /// </summary>
    private EndpointRegion[] regions = new EndpointRegion[]
    {
        new EndpointRegion(StringTable.a(37132), StringTable.a(37177), new float[]
        {
            0.039f,
            0.013f,
            0.00325f
        }),
        new EndpointRegion(StringTable.a(37153), StringTable.a(37586), new float[]
        {
            0.039f,
            0.013f,
            0.00325f
        })
    };
}
public class OsakaLocalAccount : CloudAccount
{
    public override glacier_ui.AccountType Type
    {
        get
        {
            return glacier_ui.AccountType.OsakaLocal;
        }
    }

    public override EndpointConfig[] Regions
    {
        get
        {
            return this.regions;
        }
    }

    /// <summary>
    /// A single region, so callers choosing from this kind have one choice.
    /// </summary>
    private EndpointConfig[] regions = new EndpointConfig[]
    {
        new EndpointConfig(StringTable.a(37594), StringTable.a(37579), new float[]
        {
            0.033f,
            0.011f,
            0.00275f
        })
    };
}
public class GovCloudAccount : CloudAccount
{
    public override glacier_ui.AccountType Type
    {
        get
        {
            return glacier_ui.AccountType.GovCloud;
        }
    }

    public override EndpointConfig[] Regions
    {
        get
        {
            return this.regions;
        }
    }

    /// <summary>
    /// Two regions, both with the same three rates.
    /// </summary>
    private EndpointConfig[] regions = new EndpointConfig[]
    {
        new EndpointConfig(StringTable.a(37600), StringTable.a(37522), new float[]
        {
            0.039f,
            0.013f,
            0.00325f
        }),
        new EndpointConfig(StringTable.a(37504), StringTable.a(37554), new float[]
        {
            0.039f,
            0.013f,
            0.00325f
        })
    };
}
/// <summary>
/// Inherits DefaultAccount's regions but gets its keys and token over HTTP. It refetches them
/// whenever a getter runs within a minute of the stored expiration.
/// </summary>
public class Ec2RoleAccount : DefaultAccount
{
    /// <summary>
    /// Base address. GetRoleName requests it as is, and FetchCredentials appends the role name to
    /// it.
    /// </summary>
    private static string metadataUrl = StringTable.a(37736);

    private string roleName;

    private string accessKey;

    private string secretKey;

    private string token;

    /// <summary>
    /// Starts at construction time, so the first credential read already falls inside the
    /// one-minute window and triggers a fetch.
    /// </summary>
    private DateTime expiration = System.DateTime.Now;

    public override glacier_ui.AccountType Type
    {
        get
        {
            return glacier_ui.AccountType.Ec2Role;
        }
    }

    /// <summary>
    /// Reports success without doing any work, since the keys come from FetchCredentials and there
    /// is nothing to decrypt.
    /// </summary>
    public override bool TryToDecryptAccessKeys()
    {
        return true;
    }

    public override string AccessKey
    {
        get
        {
            this.RefreshIfExpiring();
            return this.accessKey;
        }
        // Ignores the assigned value; the getter only ever returns fetched data.
        set
        {
        }
    }

    public override string SecretKey
    {
        get
        {
            this.RefreshIfExpiring();
            return this.secretKey;
        }
        set
        {
        }
    }

    public override string Token
    {
        get
        {
            this.RefreshIfExpiring();
            return this.token;
        }
    }

    /// <summary>
    /// Keeps the cached values until less than a minute remains. With expiration 12:00:00 UTC, a
    /// read at 11:58:30 compares 11:59:30 &lt; 12:00:00 and returns; a read at 11:59:10 gives
    /// 12:00:10, which is not less, so it refetches.
    /// </summary>
    private void RefreshIfExpiring()
    {
        // Both sides are compared in UTC, as the role service gives the expiration in UTC.
        System.DateTime now = System.DateTime.UtcNow;
        if (now.AddMinutes(1d) < this.expiration.ToUniversalTime())
        {
            return;
        }
        // If the fetch fails, ParseCredentials receives null and changes nothing, including the
        // old expiration, so the next read tries again.
        this.ParseCredentials(this.FetchCredentials());
    }

    private void ParseCredentials(string json)
    {
        if (string.IsNullOrEmpty(json))
        {
            AppLogger.Instance.Error(StringTable.a(37547));
            return;
        }
        // Walks every token and treats each string value as a possible field name; the four
        // recognised names each take the token after them.
        using (Newtonsoft.Json.JsonTextReader reader = new Newtonsoft.Json.JsonTextReader(new StringReader(json)))
        {
            while (reader.Read())
            {
                if (reader.Value == null)
                {
                    continue;
                }
                if (!(reader.Value is string))
                {
                    continue;
                }
                string name = reader.Value as string;
                if (name == StringTable.a(37498))
                {
                    // The value follows its name token, so one extra Read moves onto it.
                    reader.Read();
                    this.accessKey = (string)reader.Value;
                }
                else if (name == StringTable.a(37478))
                {
                    reader.Read();
                    this.secretKey = (string)reader.Value;
                }
                else if (name == StringTable.a(37398))
                {
                    reader.Read();
                    this.token = (string)reader.Value;
                }
                else if (name == StringTable.a(37400))
                {
                    reader.Read();
                    // Json.NET turns date-shaped strings into DateTime by default, which is what
                    // makes this cast possible.
                    this.expiration = (DateTime)reader.Value;
                }
            }
            reader.Close();
        }
    }

    /// <summary>
    /// Returns the raw credential body from the metadata address, or null when there is no role
    /// name or the request fails.
    /// </summary>
    private string FetchCredentials()
    {
        string result = null;
        if (string.IsNullOrEmpty(this.GetRoleName()))
        {
            AppLogger.Instance.Error(StringTable.a(37381));
            return null;
        }
        try
        {
            // The role name is appended directly to the base address to form the credentials URL.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Ec2RoleAccount.metadataUrl + this.GetRoleName());
            request.ContentLength = 0L;
            request.Method = StringTable.a(37417);
            request.UserAgent = ProductInfo.Title;
            request.KeepAlive = false;
            // Each request is limited to 3000 ms. A first read may make two requests, one for the
            // role name and one for the credentials, before a getter returns.
            request.Timeout = 3000;
            request.Proxy = ProxyFactory.CreateWebProxy();
            using (System.Net.WebResponse response = request.GetResponse())
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    result = reader.ReadToEnd();
                    reader.Close();
                    reader.Dispose();
                }
                response.Close();
            }
        }
        catch (System.Exception ex)
        {
            // The error is logged and swallowed; result stays null for the caller.
            AppLogger.Instance.Error(string.Format(StringTable.a(37421), ProductInfo.CompanyName, ex));
        }
        return result;
    }

    /// <summary>
    /// Caches the role name once it is non-empty. A failed request leaves it empty, so the next
    /// call asks again.
    /// </summary>
    private string GetRoleName()
    {
        if (!string.IsNullOrEmpty(this.roleName))
        {
            return this.roleName;
        }
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Ec2RoleAccount.metadataUrl);
            request.ContentLength = 0L;
            request.Method = StringTable.a(37811);
            request.UserAgent = ProductInfo.Title;
            request.KeepAlive = false;
            request.Timeout = 3000;
            request.Proxy = ProxyFactory.CreateWebProxy();
            using (System.Net.WebResponse response = request.GetResponse())
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    // The whole response body is taken as the role name.
                    this.roleName = reader.ReadToEnd();
                    reader.Close();
                    reader.Dispose();
                }
                response.Close();
            }
        }
        catch (System.Exception ex)
        {
            AppLogger.Instance.Error(string.Format(StringTable.a(37815), ProductInfo.CompanyName, ex));
        }
        return this.roleName;
    }
}
/// <summary>
/// Reads the keys and token from environment variables, rereading them at most once every three
/// seconds.
/// </summary>
public class EnvironmentVariablesAccount : DefaultAccount
{
    /// <summary>
    /// Starts at construction time, so the first getter call loads the variables.
    /// </summary>
    private System.DateTime nextCheck = System.DateTime.Now;

    private string accessKey;

    /// <summary>
    /// Serialises Refresh so the three fields and nextCheck are updated together.
    /// </summary>
    private object syncRoot = new System.Object();

    private string secretKey;

    private string token;

    public override glacier_ui.AccountType Type
    {
        get
        {
            return glacier_ui.AccountType.EnvironmentVariables;
        }
    }

    public override bool TryToDecryptAccessKeys()
    {
        return true;
    }

    public override string AccessKey
    {
        get
        {
            this.Refresh();
            return this.accessKey;
        }
        set
        {
        }
    }

    public override string SecretKey
    {
        get
        {
            this.Refresh();
            return this.secretKey;
        }
        set
        {
        }
    }

    public override string Token
    {
        get
        {
            this.Refresh();
            return this.token;
        }
    }

    /// <summary>
    /// Between checks it returns the cached values. A read at t loads the variables, a read at t+2s
    /// reuses them, and a read at t+3s reloads them.
    /// </summary>
    private void Refresh()
    {
        lock (this.syncRoot)
        {
            if (System.DateTime.Now < this.nextCheck)
            {
                return;
            }
            // All three are replaced on each check, so a variable removed from the environment
            // becomes null here too.
            this.accessKey = Environment.GetEnvironmentVariable(StringTable.a(37678));
            this.secretKey = Environment.GetEnvironmentVariable(StringTable.a(40178));
            this.token = Environment.GetEnvironmentVariable(StringTable.a(40156));
            // A missing key or secret only logs a warning; a missing token is not reported,
            // because the token may be absent.
            if (string.IsNullOrEmpty(this.accessKey))
            {
                AppLogger.Instance.Warning(StringTable.a(40164));
            }
            if (string.IsNullOrEmpty(this.secretKey))
            {
                AppLogger.Instance.Warning(StringTable.a(40048));
            }
            this.nextCheck = System.DateTime.Now.AddSeconds(3d);
        }
    }
}
/// <summary>
/// Reads the keys and token from a profile in an INI file. The file is reparsed only when its last
/// write time changes. The file path and profile name round-trip through Tag as Base64-encoded XML.
/// </summary>
public class ConfigFileAccount : DefaultAccount
{
    public string profileName;

    private IniFile iniFile;

    private string filePath;

    /// <summary>
    /// Write time seen at the last parse. Setting FilePath or ProfileName resets it to MinValue so
    /// the next Reload does not reuse cached values, unless GetLastWriteTime itself returns
    /// MinValue.
    /// </summary>
    private System.DateTime lastWriteTime = System.DateTime.MinValue;

    private object syncRoot = new object();

    private string accessKey;

    private string secretKey;

    private string token;

    private static readonly string RootElement;

    private static readonly string FilePathElement;

    private static readonly string ProfileElement;

    public override glacier_ui.AccountType Type
    {
        get
        {
            return glacier_ui.AccountType.ConfigFile;
        }
    }

    public override bool TryToDecryptAccessKeys()
    {
        return true;
    }

    /// <summary>
    /// Reads and writes the file path and profile name as one encoded string, using BuildTag and
    /// ApplyTag.
    /// </summary>
    public override string Tag
    {
        get
        {
            return this.BuildTag();
        }
        set
        {
            this.ApplyTag(value);
        }
    }

    public string FilePath
    {
        get
        {
            return this.filePath;
        }
        set
        {
            this.filePath = value;
            // An empty path falls back to a path taken from an environment variable.
            if (string.IsNullOrEmpty(this.filePath))
            {
                this.filePath = Environment.GetEnvironmentVariable(StringTable.a(40388));
            }
            this.iniFile = new IniFile(this.filePath);
            this.lastWriteTime = System.DateTime.MinValue;
        }
    }

    public string ProfileName
    {
        get
        {
            // An empty name is replaced by a table default and stored, so later reads and Tag see
            // the same value.
            if (string.IsNullOrEmpty(this.profileName))
            {
                this.profileName = StringTable.a(40436);
            }
            return this.profileName;
        }
        set
        {
            this.profileName = value;
            if (string.IsNullOrEmpty(this.profileName))
            {
                this.profileName = StringTable.a(40444);
            }
            // Rebuilt from the current filePath, so setting FilePath before ProfileName makes this
            // object use the new path.
            this.iniFile = new IniFile(this.filePath);
            this.lastWriteTime = System.DateTime.MinValue;
        }
    }

    public override string AccessKey
    {
        get
        {
            this.Reload();
            return this.accessKey;
        }
        set
        {
        }
    }

    public override string SecretKey
    {
        get
        {
            this.Reload();
            return this.secretKey;
        }
        set
        {
        }
    }

    public override string Token
    {
        get
        {
            this.Reload();
            return this.token;
        }
    }

    /// <summary>
    /// Returns at once while the write time matches. Otherwise it reparses the file and picks a
    /// section in three steps: the prefixed profile name, then the bare name, then the first
    /// section.
    /// </summary>
    private void Reload()
    {
        lock (this.syncRoot)
        {
            if (PathHelper.GetLastWriteTime(FilePath) == this.lastWriteTime)
            {
                return;
            }
            this.iniFile = new IniFile(this.filePath);
            // Recorded before the section checks, so a file with no sections is not reparsed until
            // it changes again.
            this.lastWriteTime = PathHelper.GetLastWriteTime(FilePath);
            List<string> sections = new List<string>(this.iniFile.SectionNames);
            // With no sections, the previously loaded values are kept.
            if (sections.Count < 1)
            {
                AppLogger.Instance.Warning(string.Format(StringTable.a(40420), FilePath));
                return;
            }
            // For ProfileName "x", the prefixed form of "x" is tried first, then "x" itself.
            string section = StringTable.a(40359) + ProfileName;
            if (!sections.Contains(section))
            {
                section = ProfileName;
            }
            if (!sections.Contains(section))
            {
                AppLogger.Instance.Warning(string.Format(StringTable.a(40366), ProfileName, FilePath));
                AppLogger.Instance.Info(StringTable.a(40292));
                // Falls back to the first section in file order rather than failing.
                section = sections[0];
            }
            this.accessKey = this.iniFile.GetValue(section, StringTable.a(40202), null);
            if (this.accessKey == null)
            {
                AppLogger.Instance.Warning(StringTable.a(40248) + FilePath);
            }
            this.secretKey = this.iniFile.GetValue(section, StringTable.a(40699), null);
            if (this.secretKey == null)
            {
                AppLogger.Instance.Warning(StringTable.a(40685) + FilePath);
            }
            // The token is optional: when the first key is absent, a second key name is tried, and
            // otherwise null is kept without a warning.
            this.token = this.iniFile.GetValue(section, StringTable.a(40620), null);
            if (this.token == null)
            {
                this.token = this.iniFile.GetValue(section, StringTable.a(40514), null);
            }
        }
    }

    /// <summary>
    /// Builds the root, file path and profile elements through table format strings, escaping both
    /// values for XML, then encodes the result as UTF-8 and Base64.
    /// </summary>
    private string BuildTag()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(string.Format(StringTable.a(40567), ConfigFileAccount.RootElement));
        builder.AppendFormat(StringTable.a(40569), ConfigFileAccount.FilePathElement, SecurityElement.Escape(FilePath));
        builder.AppendFormat(StringTable.a(40569), ConfigFileAccount.ProfileElement, SecurityElement.Escape(ProfileName));
        builder.Append(string.Format(StringTable.a(40554), ConfigFileAccount.RootElement));
        // Base64 keeps the XML as a single opaque string for whatever stores Tag.
        return Convert.ToBase64String(new UTF8Encoding().GetBytes(builder.ToString()));
    }

    /// <summary>
    /// Reverses BuildTag. An empty tag changes nothing, and a missing child element leaves that
    /// value as it is.
    /// </summary>
    private void ApplyTag(string tag)
    {
        if (string.IsNullOrEmpty(tag))
        {
            return;
        }
        // Decodes Base64 and UTF-8 before parsing, matching the encoding steps in BuildTag.
        SafeXmlDocument document = SafeXmlDocument.LoadFromXml(new UTF8Encoding().GetString(Convert.FromBase64String(tag)));
        if (document.DocumentElement[ConfigFileAccount.FilePathElement] != null)
        {
            // Assigned through the property setters, so the empty-value fallbacks and the reset of
            // lastWriteTime apply. FilePath is set first so the ProfileName setter builds its
            // IniFile from the new path.
            FilePath = document.DocumentElement[ConfigFileAccount.FilePathElement].InnerText;
        }
        if (document.DocumentElement[ConfigFileAccount.ProfileElement] != null)
        {
            ProfileName = document.DocumentElement[ConfigFileAccount.ProfileElement].InnerText;
        }
    }

    /// <summary>
    /// Sets the three element names that BuildTag writes and ApplyTag looks up, before any instance
    /// can use them.
    /// </summary>
    static ConfigFileAccount()
    {
        RootElement = StringTable.a(40467);
        FilePathElement = StringTable.a(40465);
        ProfileElement = StringTable.a(40471);
    }
}
