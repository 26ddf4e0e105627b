/// <summary>
/// A region and a vault: Name is the region code, Value the vault name.
/// </summary>
public class NameValue
{
    public string Name;
    public string Value;

    public NameValue(string name) : this(name, string.Empty)
    {
    }

    public NameValue(string name, string value)
    {
        this.Name = name;
        this.Value = value;
    }
}
