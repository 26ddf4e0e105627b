public class EntryHeader { }
