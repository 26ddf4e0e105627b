/*
 * Scans a local folder recursively into a tree of nodes below a given root, run as a task through
 * Do. Do checks the base result and the stop flag, then AddEntries walks each entry. Folders
 * recurse into a fresh node that is attached only if it gained children, and zero-length files are
 * skipped. Progress goes to Sink at most about every 500 ms, and a failure on one entry is
 * reported without ending the scan.
 */
using System;

/// <summary>
/// Background task that builds a node tree from a local folder
/// </summary>
public class FileListTask : ErrorReportingBase
{
    /// <summary>
    /// Node that receives the built tree
    /// </summary>
    private TreeNode mRoot;

    /// <summary>
    /// Folder to scan
    /// </summary>
    private string mPath;

    protected override void AssignStatus()
    {
        Status = StringTable.Get(42491);
    }

    public FileListTask(TreeNode root, string path)
    {
        mRoot = root;
        mPath = path;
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

        // Fills mRoot in place, so the caller's node holds the result once Do returns.
        AddEntries(mRoot, mPath);
        Status = StringTable.Get(42476);
        return true;
    }

    /// <summary>
    /// Adds the files and non-empty folders below the path to the node
    /// </summary>
    private void AddEntries(TreeNode node, string path)
    {
        string[] entries;
        try
        {
            entries = PathHelper.GetEntries(path);
        }
        catch (Exception ex)
        {
            // If listing fails, this node gets no children here; for a subfolder, that means the
            // caller drops it.
            ReportError(ex, path);
            return;
        }

        for (int i = 0; i < entries.Length; i++)
        {
            string entry = entries[i];
            try
            {
                if (isStopped)
                {
                    return;
                }

                Status = StringTable.Get(42417) + entry;

                // StartedAt serves as the throttle clock: it is reset after each call, so Sink
                // runs at most once per 500 ms window.
                if ((DateTime.Now - StartedAt).TotalMilliseconds > 500d)
                {
                    ApiRequest.CompletedHandler handler = Sink;
                    if (handler != null)
                    {
                        handler(this);
                    }
                    StartedAt = DateTime.Now;
                }

                if (PathHelper.IsDirectory(entry))
                {
                    TreeNode folder = new TreeNode(PathHelper.GetFileName(entry));
                    AddEntries(folder, entry);
                    // Folders that end up empty, because all entries were zero-length or failed,
                    // are left out of the tree.
                    if (folder.HasChildren)
                    {
                        node.AddChild(folder);
                    }
                    continue;
                }

                long size = PathHelper.GetFileLength(entry);
                // Zero-length files never enter the tree.
                if (size == 0L)
                {
                    continue;
                }

                TreeNode file = new TreeNode(PathHelper.GetFileName(entry)) { Timestamp = PathHelper.GetLastWriteTime(entry), OwnSize = size };
                node.AddChild(file);
            }
            catch (Exception ex)
            {
                // Reports the failing entry and continues with the next one.
                ReportError(ex, entry);
            }
        }
    }
}
