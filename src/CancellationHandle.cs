public class CancellationHandle : ArchiveWriter { }
