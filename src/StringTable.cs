/// <summary>
/// Stand-in for the program's hidden string table, which is not part of this source. Every id
/// gives a placeholder made from the id alone ("str" and the id), never the real text.
/// </summary>
public static class StringTable
{
    public static string Get(int id)
    {
        return "str" + id.ToString("D5");
    }

    public static string a(int id)
    {
        return Get(id);
    }
}
