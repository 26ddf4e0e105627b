using System;
using System.Collections.Generic;

public class ReportTypeRegistry : KeyNameMap<FileDecision>
{
    public static ReportTypeRegistry Instance
    {
        get
        {
            return LazyInstance.Value;
        }
    }

    /// <summary>
    /// FileDecision.e has no name entry and is passed to the base separately.
    /// </summary>
    private ReportTypeRegistry() : base(new Dictionary<FileDecision, string>
    {
      {
        FileDecision.a,
        StringTable.a(48655)
      },
      {
        FileDecision.b,
        StringTable.a(48678)
      },
      {
        FileDecision.c,
        StringTable.a(49142)
      },
      {
        FileDecision.d,
        StringTable.a(49026)
      }
    }, FileDecision.e)
    {
    }

    /// <summary>
    /// Lazy is thread-safe by default, so only one instance is ever built.
    /// </summary>
    private static readonly Lazy<ReportTypeRegistry> LazyInstance = new Lazy<ReportTypeRegistry>(() => new ReportTypeRegistry());
}
