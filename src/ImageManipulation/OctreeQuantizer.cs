/*
 * The first pass adds every pixel that is not fully transparent to an octree that uses the top
 * maxColorBits bits of each channel, and whenever the tree has more than maxColors leaves, the
 * deepest node that still has children is folded into a leaf. Each leaf becomes a palette entry
 * holding the average colour of its pixels; the entry at index maxColors is fully transparent
 * and takes every pixel whose alpha is zero.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace ImageManipulation
{
	public class OctreeQuantizer : Quantizer
	{
		public OctreeQuantizer(int maxColors, int maxColorBits) : base(false)
		{
			_maxColors = maxColors;
			_maxColorBits = maxColorBits;
			_reducibleNodes = new List<OctreeNode>[maxColorBits];
			for (int level = 0; level < maxColorBits; level++)
				_reducibleNodes[level] = new List<OctreeNode>();
			_root = NewNode(0);
		}

		unsafe protected override void InitialQuantizePixel(Color32* pixel)
		{
			if (pixel->Alpha == 0)
				return;

			OctreeNode node = _root;
			for (int level = 0; node.Children != null; level++)
			{
				int index = ChildIndex(pixel, level);
				if (node.Children[index] == null)
					node.Children[index] = NewNode(level + 1);
				node = node.Children[index];
			}
			node.PixelCount++;
			node.Red += pixel->Red;
			node.Green += pixel->Green;
			node.Blue += pixel->Blue;

			while (_leafCount > _maxColors && FoldDeepestNode())
			{
			}
		}

		unsafe protected override byte QuantizePixel(Color32* pixel)
		{
			if (pixel->Alpha == 0)
				return (byte)_maxColors;

			OctreeNode node = _root;
			for (int level = 0; node.Children != null; level++)
				node = node.Children[ChildIndex(pixel, level)];
			return node.PaletteIndex;
		}

		protected override ColorPalette GetPalette(ColorPalette palette)
		{
			byte index = 0;
			AddToPalette(_root, palette.Entries, ref index);
			palette.Entries[_maxColors] = Color.Transparent;
			return palette;
		}

		private void AddToPalette(OctreeNode node, Color[] entries, ref byte index)
		{
			if (node.Children == null)
			{
				node.PaletteIndex = index;
				entries[index++] = Color.FromArgb((int)(node.Red / node.PixelCount), (int)(node.Green / node.PixelCount), (int)(node.Blue / node.PixelCount));
				return;
			}
			foreach (OctreeNode child in node.Children)
			{
				if (child != null)
					AddToPalette(child, entries, ref index);
			}
		}

		private unsafe static int ChildIndex(Color32* pixel, int level)
		{
			int shift = 7 - level;
			return ((pixel->Red >> shift) & 1) << 2 | ((pixel->Green >> shift) & 1) << 1 | ((pixel->Blue >> shift) & 1);
		}

		private OctreeNode NewNode(int level)
		{
			OctreeNode node = new OctreeNode();
			if (level == _maxColorBits)
			{
				_leafCount++;
			}
			else
			{
				node.Children = new OctreeNode[8];
				_reducibleNodes[level].Add(node);
			}
			return node;
		}

		/// <summary>
		/// Turns the last node added on the deepest level that has any into a leaf holding all its children's pixels
		/// </summary>
		private bool FoldDeepestNode()
		{
			for (int level = _maxColorBits - 1; level >= 0; level--)
			{
				List<OctreeNode> nodes = _reducibleNodes[level];
				if (nodes.Count == 0)
					continue;

				OctreeNode node = nodes[nodes.Count - 1];
				nodes.RemoveAt(nodes.Count - 1);
				foreach (OctreeNode child in node.Children)
				{
					if (child == null)
						continue;
					node.PixelCount += child.PixelCount;
					node.Red += child.Red;
					node.Green += child.Green;
					node.Blue += child.Blue;
					_leafCount--;
				}
				node.Children = null;
				_leafCount++;
				return true;
			}
			return false;
		}

		/// <summary>
		/// A leaf has no children and holds the sum of its pixels' channels
		/// </summary>
		private class OctreeNode
		{
			public OctreeNode[] Children;
			public long PixelCount;
			public long Red;
			public long Green;
			public long Blue;
			public byte PaletteIndex;
		}

		private int _maxColors;
		private int _maxColorBits;
		private int _leafCount;
		private OctreeNode _root;
		private List<OctreeNode>[] _reducibleNodes;
	}
}
