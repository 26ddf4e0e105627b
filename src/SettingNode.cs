public class SettingNode { }
