/*
 * Models a tree of named entries with size, checksum, timestamp and status flags, plus a parent
 * link for building paths. Each child list is locked on every access, and recursive walks either
 * hold each lock going down or iterate a copied snapshot. RecomputeTotals rebuilds counts, sizes
 * and visibility bottom-up, and CloneUnder recreates a node's ancestors by name under another
 * root.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class TreeNode
	{
	public	string			Name;
	public	string			ArchiveId;
	public	string			Checksum;
	public	ContentMode		HashMode;
	public	DateTime		Timestamp;
	public	bool			IsVisible;
	public	bool			IsError;
	public	bool			IsLocked;
	public	bool			IsMarked;
	public	TreeNode		Counterpart;
	public	long			TotalSize;
	public	long			TotalCount;

	/// <summary>
	/// Setting the own size also resets TotalSize to the same value, so totals stay in step until
	/// RecomputeTotals runs.
	/// </summary>
	public	long			OwnSize	{ get { return ownSize; } set { ownSize = this.TotalSize = value; } }

	private TreeNode		parent;
	private	long			ownSize;
	private	List<TreeNode>	children;

	public	TreeNode		Parent				{ get { return parent;     } }
	public	TreeNode[]		ChildrenSnapshot	{ get { lock (children) { return this.children.ToArray(); } } }
	public	bool			HasChildren			{ get { lock (children) { return this.children.Count > 0; } } }

	/// <summary>
	/// Copies only the node's own fields. Children, parent, IsMarked, HashMode and Counterpart are not
	/// copied.
	/// </summary>
	public TreeNode(TreeNode source)
		{
		this.IsVisible	= true;
		this.children	= new List<TreeNode>();
		this.Name		= source.Name;

		this.ArchiveId		= source.ArchiveId;
		this.Checksum	= source.Checksum;
		this.Timestamp	= source.Timestamp;
		this.OwnSize	= source.OwnSize;
		this.IsVisible	= source.IsVisible;
		this.IsError	= source.IsError;
		this.IsLocked	= source.IsLocked;
		}

	public TreeNode(string name)
		{
		this.IsVisible	= true;
		this.children	= new List<TreeNode>();

		if (!string.IsNullOrEmpty(name))
			{
			// Colons are stripped from both ends, so ":Disk:" becomes "Disk"; a null or empty name
			// leaves Name null.
			this.Name = name.Trim(new char[] {':'});
			}
		}

	/// <summary>
	/// Only leaves count: leaves of 10 and 5 bytes plus a subfolder holding 7 give TotalSize 22 and
	/// TotalCount 3, since subfolders add their recomputed totals rather than their own size.
	/// </summary>
	public static void RecomputeTotals(TreeNode node)
		{
		node.TotalCount	= 0;
		node.TotalSize	= 0;

		lock (node.children)
			{
			bool anyVisible = false;

			foreach(TreeNode child in node.children)
				{
				if (child.HasChildren)
					{
					RecomputeTotals(child);

					node.TotalSize	+= child.TotalSize;
					node.TotalCount	+= child.TotalCount;

					if (child.IsVisible)
						{
						anyVisible = true;
						}

					continue;
					}

				if (child.IsVisible)
					{
					anyVisible = true;
					}

				node.TotalSize += child.OwnSize;
				node.TotalCount++;
				}

			// A node is visible when any direct child is; a node with no children ends up hidden
			// with zero totals.
			node.IsVisible = anyVisible;
			}
		}

	public void AddChild(TreeNode child)
		{
		lock (children)
			{
			this.children.Add(child);
			child.parent = this;
			}

		// Only the direct parent grows here, and through the OwnSize setter its TotalSize is reset
		// to the new own size.
		this.OwnSize += child.OwnSize;
		}

	public void CloneUnder(TreeNode node)
		{
		List<TreeNode> ancestors = new List<TreeNode>();

		for(TreeNode current = node.parent; current != null; current = current.parent)
			{
			ancestors.Add(current);
			}

		ancestors.Reverse();

		ResolveBranch(0, this, ancestors.ToArray()).AddChild(node);
		}

	public void RemoveChild(TreeNode child)
		{
		lock (children)
			{
			this.children.Remove(child);
			}
		}

	public void RemoveByPath(string path)
		{
		TreeNode[] snapshot = this.ChildrenSnapshot;

		for(int index = 0; index < snapshot.Length; index++)
			{
			TreeNode child = snapshot[index];

			if (path == child.FullPath)
				{
				this.RemoveChild(child);
				// Only the first direct match is removed; a removal found deeper does not stop the
				// scan of later siblings.
				return;
				}
			else
				{
				child.RemoveByPath(path);
				}
			}
		}

	/// <summary>
	/// The index advances before use, so ancestors[0], the source root, maps to target. For root,
	/// A, B it finds or creates A under target, then B beneath it, and returns the B level.
	/// </summary>
	private static TreeNode ResolveBranch(int index, TreeNode target, TreeNode[] ancestors)
		{
		index++;

		if (ancestors.Length == index)
			{
			return target;
			}

		TreeNode branch = target.FindChild(ancestors[index].Name);

		if (branch == null)
			{
			branch = new TreeNode(ancestors[index]);
			target.AddChild(branch);
			return ResolveBranch(index, branch, ancestors);
			}

		TreeNode result = target;
		foreach(TreeNode sibling in target.ChildrenSnapshot) result = ResolveBranch(index, branch, ancestors);

		return result;
		}

	public TreeNode FindChild(string name)
		{
		lock (children)
			{
			foreach(TreeNode child in this.children)
				{
				if (name == child.Name)
					{
					return child;
					}
				}

			return null;
			}
		}

	public TreeNode FindByPath(string path)
		{
		lock (children)
			{
			foreach(TreeNode child in this.children)
				{
				if (path == child.FullPath)
					{
					return child;
					}

				TreeNode found = child.FindByPath(path);

				if (found != null)
					{
					return found;
					}
				}

			return null;
			}
		}

	public void MarkSubtree()
		{
		this.IsMarked = true;

		lock (children)
			{
			foreach(TreeNode child in this.children)
				{
				child.MarkSubtree();
				}
			}
		}

	public TreeNode FindMatch(TreeNode other)
		{
		lock (children)
			{
			foreach(TreeNode child in this.children)
				{
				if (other.Name == child.Name && other.Checksum == child.Checksum)
					{
					return child;
					}
				}

			return null;
			}
		}

	public TreeNode FindSameTimestamp(TreeNode other)
		{
		lock (children)
			{
			foreach(TreeNode child in this.children)
				{
				// Timestamps are compared to the whole second, so differences below one second are
				// ignored.
				if (other.Name					== child.Name &&
					other.Timestamp.Date		== child.Timestamp.Date &&
					other.Timestamp.Hour		== child.Timestamp.Hour &&
					other.Timestamp.Minute		== child.Timestamp.Minute &&
					other.OwnSize				== child.OwnSize &&
					other.Timestamp.Second		== child.Timestamp.Second)
					{
					return child;
					}
				}

			return null;
			}
		}

	public string FullPath
		{
		get	{
			string path = this.Name;

			// Stops at the first ancestor without a name, so a nameless root never appears in the
			// path.
			for(TreeNode node = this.parent; node != null && node.Name != null; node = node.parent)
				{
				path = path.Insert(0, PathUtil.AddTrailingBackslash(node.Name));
				}

			return path;
			}
		}
	}
