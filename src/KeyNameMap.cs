using System.Collections.Generic;

/// <summary>
/// FromString returns the first key in enumeration order whose text matches, so duplicate texts map
/// back to one key. Unknown input logs a warning and returns the fallback.
/// </summary>
public class KeyNameMap<TEnum>
{
    private Dictionary<TEnum,string> enumMap;

    private TEnum errorEnum;

    public KeyNameMap(Dictionary<TEnum,string> map, TEnum errorValue)
    {
      this.enumMap = map;
      this.errorEnum = errorValue;
    }

    /// <summary>
    /// This is a copy; changing it does not touch the map.
    /// </summary>
    public string[] Values => new List<string>(enumMap.Values).ToArray();

    public virtual string ToString(TEnum _type){
      if (enumMap.ContainsKey(_type))
        return enumMap[_type];
      AppLogger.Instance.Warning(StringTable.Get(32787) + _type.ToString());
      return StringTable.Get(32829);
    }

    public virtual TEnum FromString(string _string){
      foreach( var _key in enumMap.Keys )
      {
        if( enumMap[_key] == _string )
          return _key;
      }
      AppLogger.Instance.Warning(StringTable.Get(32805)+
        _string );
      return errorEnum;
    }
}
