public class StoredItem { }
