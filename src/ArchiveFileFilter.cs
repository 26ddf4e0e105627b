/*
 * Decides whether an archive file may be written to a local path. It asks the static
 * ConflictResolver only when the target exists and currentDecision is None. Each answer is cached
 * per archive id, and unless it is marked just for this one it also becomes currentDecision.
 */
using System.Collections.Generic;
using System.Threading;

public class ArchiveFileFilter
{
  private object mSyncRoot = new object();

  /// <summary>
  /// Replace is checked before the lock is taken, and None means the resolver is asked.
  /// </summary>
  public FileDecision currentDecision = AppSettings.Instance.LogTarget;

  private readonly Dictionary<string, FileDecision> mArchiveIdToSelectedAction = new Dictionary<string, FileDecision>();

  public static event ArchiveFileFilter.ResolveConflict ConflictResolver;

  public virtual bool ShouldFileBeProcessed(string _archive_id, string _local_file, out bool _rename)
  {
    bool process = false;
    _rename = false;
    if (FileDecision.Replace == this.currentDecision)
      return true;
    try
    {
      Monitor.Enter(this.mSyncRoot);
      bool justForThisOne = false;
      if (!PathHelper.FileExists(_local_file))
      {
        process = true;
      }
      else
      {
        if (FileDecision.Skip == this.currentDecision)
          return false;
        if (FileDecision.Replace == this.currentDecision)
          return true;
        if (FileDecision.Rename == this.currentDecision)
        {
          _rename = true;
          return true;
        }
        if (FileDecision.None != this.currentDecision)
          return true;
        // For example, with None set, archive "A" not yet cached, and the resolver answering
        // Rename with justForThisOne true, "A" maps to Rename and currentDecision stays None. The
        // call then returns true with _rename set, and later conflicts for "A" reuse Rename
        // without asking.
        FileDecision _user_chosen_solution = !this.mArchiveIdToSelectedAction.ContainsKey(_archive_id) ? ArchiveFileFilter.ConflictResolver(_local_file, out justForThisOne) : this.mArchiveIdToSelectedAction[_archive_id];
        if (!this.mArchiveIdToSelectedAction.ContainsKey(_archive_id))
          this.mArchiveIdToSelectedAction.Add(_archive_id, _user_chosen_solution);
        if (!justForThisOne)
          this.currentDecision = _user_chosen_solution;
        if (FileDecision.Skip == _user_chosen_solution)
          return false;
        if (FileDecision.Rename == _user_chosen_solution)
          _rename = true;
        process = true;
      }
    }
    finally
    {
      // This also runs on the early returns inside the try, so the lock is released on every path.
      Monitor.Exit(this.mSyncRoot);
    }
    return process;
  }

  public delegate FileDecision ResolveConflict(string _local_file, out bool _just_for_this_one);
}
