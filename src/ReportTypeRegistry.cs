/*
 * Exposes a single shared KeyNameMap over FileDecision, built on first use. It pairs four decision
 * values with names from the string table.
 */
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
    /// FileDecision.Unknown has no name entry and is passed to the base separately.
    /// </summary>
    private ReportTypeRegistry() : base(new Dictionary<FileDecision, string>
    {
      {
        FileDecision.None,
        StringTable.a(48655)
      },
      {
        FileDecision.Skip,
        StringTable.a(48678)
      },
      {
        FileDecision.Replace,
        StringTable.a(49142)
      },
      {
        FileDecision.Rename,
        StringTable.a(49026)
      }
    }, FileDecision.Unknown)
    {
    }

    /// <summary>
    /// Lazy's default thread-safe mode means concurrent first calls to Instance still build only
    /// one registry.
    /// </summary>
    private static readonly Lazy<ReportTypeRegistry> LazyInstance = new Lazy<ReportTypeRegistry>(() => new ReportTypeRegistry());
}
