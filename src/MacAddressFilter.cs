using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

public static class MacAddressFilter
{
    /// <summary>
    /// Keeps only Ethernet and Wi-Fi adapters, skipping those whose upper-cased description
    /// contains a listed string or whose address equals a listed value. Returns an empty array when
    /// nothing matches.
    /// </summary>
    public static string[] GetMacAddresses()
    {
      List<string> addresses = new List<string>();
      NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
      for (var i = 0; i < interfaces.Length; i++)
      {
        var ni = interfaces[i];
        if(ni.Description.ToUpper().Contains(StringTable.Get(32933)))
          continue;
        if (
          ni.Description.ToUpper().Contains(StringTable.Get(32849))
          ||
          ni.Description.ToUpper().Contains(StringTable.Get(32837))
          ||
          ni.Description.ToUpper().Contains(StringTable.Get(32891)))
          continue;
        if(StringTable.Get(32864) == ni.GetPhysicalAddress().ToString())
          continue;
        if(
          NetworkInterfaceType.Wireless80211 != ni.NetworkInterfaceType 
          && 
          NetworkInterfaceType.Ethernet != ni.NetworkInterfaceType
        ) continue;
        addresses.Add(ni.GetPhysicalAddress().ToString());
      }
      return addresses.ToArray();
    }

    /// <summary>
    /// With no saved tags, the current addresses are stored. If none of the saved addresses is
    /// present now, state is reset and the tags are cleared, so the next call stores fresh
    /// addresses.
    /// </summary>
    public static void RefreshSavedAddresses()
    {
      var savedAddresses = AppSettings.Instance.Tags;
      if (null == savedAddresses || savedAddresses.Length < 1)
      {
        SaveCurrentAddresses();
        return;
      }
      // One matching adapter is enough, so adding or removing other adapters keeps state.
      if(ContainsAnyAddress(savedAddresses))
        return;
      AppState.Reset();
      ClearSavedAddresses();
    }

    public static bool ContainsAnyAddress(string[] savedAddresses)
    {
      string[] currentAddresses = GetMacAddresses();
      foreach (var address in savedAddresses)
      {
        foreach (var currentAddress in currentAddresses)
        {
          if (address == currentAddress)
            return true;
        }
      }
      // This is false when either array is empty.
      return false;
    }

    public static void SaveCurrentAddresses()
    { 
      AppSettings.Instance.Tags = GetMacAddresses();
      AppSettings.Instance.WriteToDisk();
    }

    public static void ClearSavedAddresses()
    { 
      AppSettings.Instance.Tags = null;
      AppSettings.Instance.WriteToDisk();
    }
}
