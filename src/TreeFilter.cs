/*
 * Walks a node tree depth-first over child snapshots and appends leaf nodes to the caller's list,
 * either filtered as nodes or converted to Track entries.
 */
using System.Collections.Generic;

public static class TreeFilter
	{
	public static void CollectMatching(TreeNode node, ref List<TreeNode> result)
		{
		TreeNode[] snapshot = node.ChildrenSnapshot;

		for(int index = 0; index < snapshot.Length; index++)
			{
			TreeNode child = snapshot[index];

			// Nodes with children only serve as containers: they are recursed into whatever their
			// flags, and only leaves are ever added.
			if (child.HasChildren)
				{
				CollectMatching(child, ref result);
				}
			else if (child.IsVisible && !child.IsError && !child.IsMarked)
				{
				result.Add(child);
				}
			}
		}

	public static void CollectEntries(TreeNode node, ref List<Track> result)
		{
		TreeNode[] snapshot = node.ChildrenSnapshot;

		for(int index = 0; index < snapshot.Length; index++)
			{
			TreeNode child = snapshot[index];

			if (child.HasChildren)
				{
				CollectEntries(child, ref result);
				}
			else
				{
				result.Add(new Track(child.ArchiveId, new TrackMetadata(child.FullPath)));
				}
			}
		}
	}
