/// <summary>
/// Event arguments carrying a single writable Cancel flag that handlers can set.
/// </summary>
public class FlagEventArgs : System.EventArgs {
    public bool Cancel;
}
