using System;
using System.Globalization;

public static class TimeOffsetHelper
{
    private static bool hasReference = false;

    private static DateTime referenceTime;

    private static int hourOffset;

    private static int minuteOffset;

    /// <summary>
    /// Hours and minutes are offset separately; a reference of 14:05 against a local 12:50 gives +2
    /// and -45. On a parse failure the earlier state is kept.
    /// </summary>
    public static void SetReferenceTime(string value)
    {
      try
      {
        DateTime reference = DateTime.Parse(value);
        var now = DateTime.Now;
        hasReference = true;
        minuteOffset = reference.Minute - now.Minute;
        hourOffset = reference.Hour - now.Hour;
        referenceTime = reference;
      }
      catch (Exception ex)
      {
        AppLogger.Instance.Warning(StringTable.Get(33269) + ex.ToString());
      }
    }

    /// <summary>
    /// The date comes from the reference, seconds become 0, and an out-of-range part uses the local
    /// value and zeroes its offset. With the offsets above, 13:10 gives 15:-35, so the result is
    /// 15:10.
    /// </summary>
    public static DateTime ApplyOffset(DateTime now)
    {
      if (!hasReference)
        return now;

      var dt = referenceTime;

      int hour = now.Hour + hourOffset;
      int minute = now.Minute + minuteOffset;

      if (hour < 0 || hour > 23)
      {
        hour = now.Hour;
        hourOffset = 0;
      }

      if (minute < 0 || minute > 59)
      {
        minute = now.Minute;
        minuteOffset = 0;
      }
      return new DateTime(dt.Year, dt.Month, dt.Day, hour, minute, 0);
    }

    public static string FormatUtcLong(DateTime dt)
    {
      // Rebuilding with Local kind makes ToUniversalTime convert even a Utc-kind value.
      // Sub-millisecond ticks are dropped.
      dt = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.Millisecond, DateTimeKind.Local).ToUniversalTime();
      return dt.ToString(StringTable.Get(33168), CultureInfo.InvariantCulture);
    }

    public static string FormatUtcShort(DateTime dt)
    {
      dt = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.Millisecond, DateTimeKind.Local).ToUniversalTime();
      return dt.ToString(StringTable.Get(33165), CultureInfo.InvariantCulture);
    }

    public static DateTime ParseExactLocal(string str)
    {
      // ToLocalTime treats an Unspecified result as UTC.
      return DateTime.ParseExact(str, StringTable.Get(33186), CultureInfo.InvariantCulture).ToLocalTime();
    }

    public static string FormatUtcSortable(DateTime dt)
    {
      return dt.ToUniversalTime().ToString(StringTable.Get(33111), CultureInfo.InvariantCulture);
    }
}
