/// <summary>
/// Event argument holders carrying a request, or a name-value and playlist pair.
/// </summary>
public class ItemEventArgs : System.EventArgs {
    public ApiRequest Item;
}
public class PairEventArgs : System.EventArgs {
    public NameValue First;
    public Playlist Second;
}
