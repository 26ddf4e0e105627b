public class ByteRange { }
