using System;
using System.Reflection;

/// <summary>
/// What the program says about itself, read from its own assembly's attributes and the running
/// platform. ShareLink, the address a diagnostic report is posted to, is a setting: the
/// SHARE_LINK environment variable.
/// </summary>
public static class ProductInfo
{
    private static readonly Assembly OwnAssembly = typeof(ProductInfo).Assembly;

    public static string CompanyName
    {
        get
        {
            AssemblyCompanyAttribute attribute = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(OwnAssembly, typeof(AssemblyCompanyAttribute));
            return attribute != null ? attribute.Company : OwnAssembly.GetName().Name;
        }
    }

    public static string ProductName
    {
        get
        {
            AssemblyProductAttribute attribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(OwnAssembly, typeof(AssemblyProductAttribute));
            return attribute != null ? attribute.Product : OwnAssembly.GetName().Name;
        }
    }

    public static string Title
    {
        get
        {
            AssemblyTitleAttribute attribute = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(OwnAssembly, typeof(AssemblyTitleAttribute));
            return attribute != null ? attribute.Title : OwnAssembly.GetName().Name;
        }
    }

    /// <summary>
    /// The release the program was built as: its informational version, else its assembly
    /// version.
    /// </summary>
    public static string Version
    {
        get
        {
            AssemblyInformationalVersionAttribute attribute = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(OwnAssembly, typeof(AssemblyInformationalVersionAttribute));
            return attribute != null ? attribute.InformationalVersion : OwnAssembly.GetName().Version.ToString();
        }
    }

    /// <summary>
    /// The bitness the process runs with: x64 or x86.
    /// </summary>
    public static string Platform
    {
        get
        {
            return Environment.Is64BitProcess ? "x64" : "x86";
        }
    }

    /// <summary>
    /// Null when the variable is not set, which makes posting a report fail.
    /// </summary>
    public static string ShareLink
    {
        get
        {
            return Environment.GetEnvironmentVariable("SHARE_LINK");
        }
    }
}
