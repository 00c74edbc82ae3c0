/*
 * Crawls pages as Node objects keyed by absolute URI, creating each node once under a lock,
 * starting its read and posting it to the Page window with BeginInvoke. Closing the window sets
 * stop, after which CreateNode returns null. GetNodes collects one generation's nodes and sorts
 * them.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace EverMore
{
	public class WebView
	{
		private Hashtable nodes;
		private bool stop;
		private Page page;
		private int depth;
		public WebView(Uri uri, int initDepth, bool showLink)
		{
			depth = initDepth;
			page = new Page(depth, showLink);
			page.AddCloseEventHandler(new EventHandler(ClosePage));
			page.Show();
			stop = false;
			nodes = new Hashtable();
			this.CreateNode(uri, null, 0);
		}

		public bool Stop
		{
			get{return stop;}
			set{stop = value;}
		}

		public int Depth
		{
			get{return depth;}
		}

		internal Node CreateNode(Uri uri, string reff, int generation)
		{
			if(stop)
				return null;

			bool create = false;

			Node node;
			lock(nodes)
			{
				// A second call for the same address returns the existing node without reading it
				// again.
				node = (Node)nodes[uri.AbsoluteUri];
				if(node == null)
				{
					node = new Node(this, uri, generation);
					nodes.Add(uri.AbsoluteUri, node);
					create = true;
				}
			}
			if(create)
			{
				// Runs outside the lock, so the lock covers only lookup and insertion.
				node.StartRead(reff);
				try
				{
					page.BeginInvoke(new Page.AddNodeHandler(page.AddNode),
						new object[] {this, node});
				}
				catch(InvalidOperationException)
				{
					// The window closed after the stop check above and has no handle left.
				}
			}
			return node;
		}

		public IList GetNodes(int generation)
		{
			ArrayList list = new ArrayList();

			lock(nodes)
			{
				foreach(Node node in nodes.Values)
				{
					if(node.Generation == generation)
						list.Add(node);
				}
			}

			// Sort
			list.Sort();

			return list;
		}

		private void ClosePage(object sender, EventArgs e)
		{
			stop = true;
		}
	}
}
