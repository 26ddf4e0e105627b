using System.Text.RegularExpressions;

/// <summary>
/// A wildcard pattern over the whole text: '*' stands for any run of characters, '?' for any one
/// character, and every other character for itself.
/// </summary>
public class WildcardRegex : Regex
{
    public WildcardRegex(string pattern)
        : base("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.Singleline)
    {
    }
}
