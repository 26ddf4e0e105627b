public class WildcardRegex { }
