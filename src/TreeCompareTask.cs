using System;
using System.IO;

/// <summary>
/// Background task that compares two node trees
/// </summary>
public class TreeCompareTask : ErrorReportingBase
{
    /// <summary>
    /// Raised for an item of the source that the target lacks
    /// </summary>
    public ErrorReportingBase.NodeHandler ExtraItemFound;

    /// <summary>
    /// Raised for an item whose content differs
    /// </summary>
    public ErrorReportingBase.NodeHandler ChangedItemFound;

    /// <summary>
    /// Raised for an item of the target that the source lacks
    /// </summary>
    public ErrorReportingBase.NodeHandler MissingItemFound;

    private ReportSettings mSettings;

    private TreeNode mSource;

    private TreeNode mTarget;

    /// <summary>
    /// Number of items in the source
    /// </summary>
    private long mTotalCount;

    /// <summary>
    /// Number of files compared so far
    /// </summary>
    private long mProcessedCount;

    protected override void AssignStatus()
    {
        Status = StringTable.Get(42429);
    }

    public TreeCompareTask(TreeNode source, TreeNode target, ReportSettings settings)
    {
        // Totals are refreshed here because the progress text shows processed items against
        // TotalCount.
        TreeNode.RecomputeTotals(source);
        mTotalCount = source.TotalCount;
        mSource = source;
        mTarget = target;
        mSettings = settings;
        AssignStatus();
    }

    public override bool Do()
    {
        if (!base.Do())
        {
            return false;
        }

        if (isStopped)
        {
            return true;
        }

        CompareNodes(mSource, mTarget);

        // This pass swaps the trees: it walks the target and looks up each child in the source.
        if (mSettings.ReportMissing)
        {
            FindMissing(mTarget, mSource);
        }

        // Clears the progress text once both passes have ended.
        Status = null;
        return true;
    }

    /// <summary>
    /// Compares the children of the source node with those of the target node
    /// </summary>
    private void CompareNodes(TreeNode source, TreeNode target)
    {
        TreeNode[] children = source.ChildrenSnapshot;

        for (int i = 0; i < children.Length; i++)
        {
            TreeNode node = children[i];
            try
            {
                // Counted before the stop check. Only nodes without children count toward
                // progress.
                if (!node.HasChildren)
                {
                    mProcessedCount++;
                }

                if (isStopped)
                {
                    return;
                }

                if ((DateTime.Now - StartedAt).TotalMilliseconds > 500d)
                {
                    // The progress text is only built when there is a sink to show it.
                    if (Sink != null)
                    {
                        Status = string.Format(StringTable.Get(42413), mProcessedCount, mTotalCount, node.Name);
                        Sink(this);
                    }
                    StartedAt = DateTime.Now;
                }

                TreeNode match = target.FindChild(node.Name);
                if (match == null)
                {
                    // An unmatched source item is reported as extra only when presence is
                    // compared. In Content mode it is passed over. An unmatched folder is reported
                    // once, without its children.
                    if (mSettings.Mode == CompareMode.Presence || mSettings.Mode == CompareMode.PresenceAndContent)
                    {
                        ErrorReportingBase.NodeHandler handler = ExtraItemFound;
                        if (handler != null)
                        {
                            handler(node);
                        }
                    }
                    continue;
                }

                if (node.HasChildren)
                {
                    CompareNodes(node, match);
                    continue;
                }

                // Links the file to its counterpart in the target.
                node.Counterpart = match;

                if (mSettings.Mode == CompareMode.Content || mSettings.Mode == CompareMode.PresenceAndContent)
                {
                    // With ReportExtra set, content is compared by checksum, computed in the way
                    // the target node's HashMode asks. Otherwise it is compared by timestamp.
                    if (mSettings.ReportExtra)
                    {
                        // The local checksum overwrites Checksum. It is null when hashing failed.
                        node.Checksum = ComputeHash(node.FullPath, match.HashMode);
                        if (target.FindMatch(node) == null)
                        {
                            ErrorReportingBase.NodeHandler handler = ChangedItemFound;
                            if (handler != null)
                            {
                                handler(node);
                            }
                            continue;
                        }
                    }
                    else if (target.FindSameTimestamp(node) == null)
                    {
                        ErrorReportingBase.NodeHandler handler = ChangedItemFound;
                        if (handler != null)
                        {
                            handler(node);
                        }
                        continue;
                    }
                }

                // Only files that matched, and in content modes whose content matched too, reach
                // this line. They are hidden.
                node.IsVisible = false;
            }
            catch (Exception ex)
            {
                ReportError(ex, node.FullPath);
            }
        }
    }

    /// <summary>
    /// Reports the items of the first node that the second node lacks
    /// </summary>
    private void FindMissing(TreeNode source, TreeNode target)
    {
        TreeNode[] children = source.ChildrenSnapshot;

        for (int i = 0; i < children.Length; i++)
        {
            TreeNode node = children[i];
            try
            {
                if (isStopped)
                {
                    return;
                }

                if ((DateTime.Now - StartedAt).TotalMilliseconds > 500d)
                {
                    if (Sink != null)
                    {
                        Status = string.Format(StringTable.Get(42367), node.Name);
                        Sink(this);
                    }
                    StartedAt = DateTime.Now;
                }

                TreeNode match = target.FindChild(node.Name);
                if (match == null && MissingItemFound != null)
                {
                    // Only reported nodes are locked, and their children are not visited.
                    node.IsLocked = true;
                    MissingItemFound(node);
                    continue;
                }

                // An unmatched folder with no handler to report it has nothing to walk.
                if (match != null && node.HasChildren)
                {
                    FindMissing(node, match);
                }
            }
            catch (Exception ex)
            {
                ReportError(ex, node.FullPath);
            }
        }
    }

    /// <summary>
    /// Computes the checksum of a file in the way the content mode asks for
    /// </summary>
    private string ComputeHash(string path, ContentMode mode)
    {
        string hash = null;
        try
        {
            // This update is not throttled; it is sent before every file that is hashed.
            if (Sink != null)
            {
                Status = string.Format(StringTable.Get(42266), mProcessedCount, mTotalCount, path);
                Sink(this);
            }

            using (FileStream stream = PathHelper.OpenReadStream(path))
            {
                // A mode other than TreeHash or FileHash leaves the result null.
                if (mode == ContentMode.TreeHash)
                {
                    hash = HexEncoder.ToHexString(ComputeLockedChunkHash(stream, stream.Length));
                }
                else if (mode == ContentMode.FileHash)
                {
                    hash = HexEncoder.ToHexString(ComputeFileHash(stream, stream.Length));
                }
                stream.Close();
            }
        }
        catch (Exception ex)
        {
            // Errors are reported, and the method then returns null.
            ReportError(ex, path);
        }
        return hash;
    }
}
