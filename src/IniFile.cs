/*
 * Parses a sectioned key/value text file into a dictionary of sections, each a dictionary of keys
 * to values, once at construction and again on every Reload. Lookups read only this parsed
 * snapshot, so edits to the file count only after Reload, and nothing is written back. A missing
 * file gives an empty configuration and a logged warning instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

/// <summary>
/// 配置项管理类
/// </summary>
public class IniFile
{
    private static readonly string TITLE_START = StringTable.a(48344);
    private static readonly string TITLE_END = StringTable.a(48350);
    private static readonly string KEY_VALUE_SEPARATOR = StringTable.a(48322);
    private static readonly string COMMENT_START = StringTable.a(48320);
    private static readonly string COMMENT_START2 = StringTable.a(48348);

    private string mConfigPath;
    private Dictionary<string, Dictionary<string, string>> mConfigManager = new Dictionary<string, Dictionary<string, string>>();

    public IniFile(string configPath)
    {
        this.mConfigPath = configPath;
        Reload();
    }

    public void Reload()
    {
        // The whole dictionary is replaced rather than merged, so keys removed from the file
        // disappear.
        mConfigManager = ReadConfig(this.mConfigPath);
    }

    /// <summary>
    /// 获取当前所有配置项名称
    /// </summary>
    public string[] SectionNames
    {
        get
        {
            // Returns a copy of the section names, so changing the array does not touch the loaded
            // configuration.
            string[] Key = new string[mConfigManager.Keys.Count];
            mConfigManager.Keys.CopyTo(Key, 0);
            return Key;
        }
    }

    /// <summary>
    /// 从指定的配置文件中读取出相关配置项
    /// </summary>
    /// <param name="title">配置项的名称</param>
    /// <param name="key">配置项 Key 值</param>
    /// <param name="defaultValue">默认值</param>
    /// <returns>当配置项不存在时，返回 null 或默认值</returns>
    public string GetValue(string title, string key, string defaultValue = null)
    {
        if (mConfigManager.ContainsKey(title) && mConfigManager[title].ContainsKey(key))
        {
            return mConfigManager[title][key];
        }
        return defaultValue;
    }

    /// <summary>
    /// 读取配置项
    /// </summary>
    /// <param name="configPath">配置文件路径</param>
    /// <returns>配置项信息键值对中间的 key 表示配置项 title，value 为当前配置项的键值对</returns>
    private static Dictionary<string, Dictionary<string, string>> ReadConfig(string configPath)
    {
        Dictionary<string, Dictionary<string, string>> mConfigManager = new Dictionary<string, Dictionary<string, string>>();
        if (!PathHelper.FileExists(configPath))
        {
            // fail
            AppLogger.Instance.Warning(StringTable.a(45880) + configPath);
            return mConfigManager;
        }
        // success
        string[] configStrings = File.ReadAllLines(configPath);
        string configTitle = null;
        for (int i = 0; i < configStrings.Length; i++)
        {
            string configString = configStrings[i];
            // Blank, whitespace-only and comment lines are skipped; comment markers are tested
            // after trimming, so indented comments are skipped too.
            if (!string.IsNullOrEmpty(configString) && !string.IsNullOrEmpty(configString.Trim()) && !configString.Trim().StartsWith(COMMENT_START) && !configString.Trim().StartsWith(COMMENT_START2))
            {
                // 配置项名称
                if (IsConfigTitleLine(configString))
                {
                    // Reached only when the untrimmed line starts with the title start and ends
                    // with the title end, so surrounding spaces make it an ordinary line; a
                    // repeated title makes Add throw out of the constructor or Reload.
                    configTitle = GetConfigTitle(configString);
                    mConfigManager.Add(configTitle, new Dictionary<string, string>());
                }
                else if (mConfigManager.Keys.Count > 0)
                {
                    // 配置项
                    string[] keyValue = configString.Split(new char[] { KEY_VALUE_SEPARATOR[0] }, 2, StringSplitOptions.RemoveEmptyEntries);
                    // Splitting into at most two pieces keeps later separators inside the value; a
                    // line with no separator or nothing on one side gives fewer pieces and is
                    // dropped, and lines before the first title are ignored.
                    if (keyValue.Length > 1)
                    {
                        // A key repeated within one section makes Add throw.
                        mConfigManager[configTitle].Add(keyValue[0].Trim(), keyValue[1].Trim());
                    }
                }
            }
        }

        return mConfigManager;
    }

    /// <summary>
    /// 检测是否是配置项的名称
    /// </summary>
    /// <param name="configString"></param>
    /// <returns></returns>
    private static bool IsConfigTitleLine(string configString)
    {
        return configString.StartsWith(TITLE_START) && configString.EndsWith(TITLE_END);
    }

    /// <summary>
    /// 移除配置名称前缀和后缀，剩余项为配置项名称
    /// </summary>
    /// <param name="configString"></param>
    /// <returns></returns>
    private static string GetConfigTitle(string configString)
    {
        // Every leading copy of the start character and every trailing copy of the end character
        // is removed before spaces are trimmed.
        return configString.TrimStart(TITLE_START[0]).TrimEnd(TITLE_END[0]).Trim();
    }
}
