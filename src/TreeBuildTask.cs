using System;
using System.Collections.Generic;

/// <summary>
/// Background task that builds a node tree from a list of inventory items
/// </summary>
public class TreeBuildTask : ErrorReportingBase
{
    /// <summary>
    /// Node that receives the built tree
    /// </summary>
    private TreeNode mRoot;

    /// <summary>
    /// Items to place in the tree
    /// </summary>
    private Track[] mTracks;

    /// <summary>
    /// Only items whose path starts with this prefix are used
    /// </summary>
    private string mPrefix;

    /// <summary>
    /// Status text shown until the first item is processed.
    /// </summary>
    protected override void AssignStatus()
    {
        Status = StringTable.Get(41997);
    }

    public TreeBuildTask(TreeNode root, Track[] tracks, string prefix)
    {
        mRoot = root;
        mTracks = tracks;
        mPrefix = prefix;
        AssignStatus();
    }

    public override bool Do()
    {
        if (!base.Do())
        {
            return false;
        }

        // A stop requested before work starts still counts as success, and the tree is left as it
        // is.
        if (isStopped)
        {
            return true;
        }

        AddTracks(mRoot, mTracks, mPrefix);
        Status = StringTable.Get(42021);
        return true;
    }

    /// <summary>
    /// Adds the items below the given prefix to the parent node, one level at a time
    /// </summary>
    private void AddTracks(TreeNode parent, Track[] tracks, string prefix)
    {
        // Folder names already added at this level, so that many items under one folder give one
        // child node. Each call scans the whole item array again, so the work grows with the
        // tree's depth.
        List<string> folders = new List<string>();

        for (int i = 0; i < tracks.Length; i++)
        {
            Track track = tracks[i];
            try
            {
                if (isStopped)
                {
                    return;
                }

                Status = StringTable.Get(42441) + track.Metadata.Source;

                // Notifies the sink at most about every 500 ms rather than once per item.
                // StartedAt doubles as the time of the last notification.
                if ((DateTime.Now - StartedAt).TotalMilliseconds > 500d)
                {
                    ApiRequest.CompletedHandler handler = Sink;
                    if (handler != null)
                    {
                        handler(this);
                    }
                    StartedAt = DateTime.Now;
                }

                string name = track.Metadata.Source;
                if (!string.IsNullOrEmpty(prefix))
                {
                    if (!name.StartsWith(prefix))
                    {
                        continue;
                    }

                    name = name.Remove(0, prefix.Length);
                    // An item whose path equals the prefix is the folder itself and is skipped.
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }
                }

                // Only the first separator counts, and a separator at index 0 does not make a
                // folder. The folder name keeps its trailing separator so that prefix + name is
                // the prefix for the next level.
                int separator = name.IndexOf(StringTable.Get(42485));
                if (separator > 0)
                {
                    name = name.Substring(0, separator + 1);
                    if (folders.Contains(name))
                    {
                        continue;
                    }

                    folders.Add(name);

                    // The folder takes its archive id and timestamp from the first item found below it.
                    // The node is named without the separator, as the local folder it is compared with.
                    TreeNode folder = new TreeNode(name.Substring(0, separator)) { ArchiveId = track.ArchiveId, Timestamp = track.Metadata.Modified };
                    parent.AddChild(folder);
                    AddTracks(folder, tracks, prefix + name);
                    continue;
                }

                TreeNode file = new TreeNode(name) { ArchiveId = track.ArchiveId, Timestamp = track.Metadata.Modified };
                // Items without remote data use Size and TreeHash as size and checksum, and are
                // marked for TreeHash checks.
                if (track.Metadata.Options.IsTransformed)
                {
                    file.OwnSize = track.Metadata.Options.Length;
                    file.Checksum = track.Metadata.Options.Comment;
                    file.HashMode = ContentMode.FileHash;
                }
                else
                {
                    file.OwnSize = track.Size;
                    file.Checksum = track.TreeHash;
                    file.HashMode = ContentMode.TreeHash;
                }

                parent.AddChild(file);
            }
            catch (Exception ex)
            {
                ReportError(ex, track.Metadata.Source);
            }
        }
    }
}
