/*
 * Draws a crawl as concentric rings, one per generation, with the start page at the center.
 * WebView calls AddNode as nodes appear, and AddNode takes that generation's node list and spaces
 * its dots evenly on an ellipse whose radius grows with the generation. Paint draws the forward
 * and reverse links the user switched on, then every ring, optionally with lines from each node to
 * its parents. Hovering over a dot shows its URL in a label after a short timer, and the context
 * menu opens the page, starts a new crawl there, or toggles that node's link lines. Closing the
 * form or pressing Esc calls the registered close handlers.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;

namespace EverMore 
{
	/// <summary>
	/// Page ‚Ì à–¾ ‚Å‚·B
	/// </summary>
	public partial class Page : System.Windows.Forms.Form
	{
		/// <summary>
		/// Node‚ÆUri‚Ì•\¦—p‚Ì‘Î‰
		/// </summary>
		public delegate void AddNodeHandler(WebView w, Node n);

		/// <summary>
		/// ŸÚ¢•ª‚±‚Ì’l‚ğŠ|‚¯‚êG ‚Æƒ‰ƒWƒAƒ“
		/// </summary>
		private const double D2R = Math.PI / 180;

		/// <summary>
		/// node‚Ì•
		/// </summary>
		private const int NODE_WIDTH = 5;

		/// <summary>
		/// F‰» ’Z‚¢‚©‚È
		/// </summary>
		private static readonly Color[] genColors = {
													Color.Blue, Color.BlueViolet, Color.Aqua,
													Color.Coral, Color.Cyan, Color.LightGreen,
													Color.SlateBlue, Color.Teal };

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Label urlLabel;
		private System.Windows.Forms.Timer idleTimer;
		private System.Windows.Forms.ContextMenu nodeMenu;
		private System.Windows.Forms.MenuItem moveMenuItem;
		private System.Windows.Forms.MenuItem openMenuItem;
		private System.Windows.Forms.MenuItem linkMenuItem;
		private System.Windows.Forms.MenuItem RLinkMenuItem;

		/// <summary>
		/// ƒŠƒ“ƒN‚ğ•`‰æ‚·‚é‚©‚Ç‚¤‚©
		/// </summary>
		private bool showLine;

		/// <summary>
		/// node‚Ì¶¬ƒpƒ^[ƒ“‚ª‹Ï“™‚È‚Ì‚Åd•¡‚ğ‚İ‚Â‚¯‚ÄF‰»—p
		/// </summary>
		private Hashtable nodes;

		/// <summary>
		/// host ‚ÆĞF‚Ì‘Î‰
		/// </summary>
		private Hashtable colorMap;

		/// <summary>
		/// node‚ÆƒŠƒ“ƒN•`‰æ‚·‚é‚©‚Ç‚¤‚©
		/// </summary>
		private Hashtable showLinks;

		/// <summary>
		/// node‚ÆƒŠ[ƒXƒŠƒ“ƒN•`‰æ‚·‚é‚©‚Ç‚¤‚©
		/// </summary>
		private Hashtable showReverseLinks;

		/// <summary>
		/// ÀŒ³ƒèƒWƒƒƒEƒBƒ“ƒhƒE‚É‚·‚éˆ×‚Ì“o˜^
		/// </summary>
		private ArrayList closeHandlers;

		/// <summary>
		/// nodes in gen i
		/// </summary>
		private IList[] generations;

		/// <summary>
		/// point on genrations[i] 
		/// </summary>
		private Point[][] positions;

		/// <summary>
		/// ’†S
		/// </summary>
		private Point center;

		/// <summary>
		/// ”¼Œai‚y¿•WAY¸‚QŸŒ³‚Û‚¢j
		/// </summary>
		private System.Drawing.Size distance;

		/// <summary>
		/// Ÿ‚ÉƒtƒHƒJƒX‚·‚é‚±‚Æ‚ÅÁ‚¦‚Ä‚µ‚Ü‚¤URL‚Ì•\¦Šì‚ê˜ 
		/// </summary>
		private Point lastUrlPosition;

		/// <summary>
		/// €ì‰ñ”
		/// </summary>
		private int depth;

		/// <summary>
		/// Last cursor point in client coordinates; hover and double-click tests compare against
		/// it.
		/// </summary>
		private Point lastMousePosition;

		/// <summary>
		/// •`‰æ‚Å‚«‚éƒgƒbƒvƒŒƒxƒ‹‚ÌWebView‚æ‚è”‚ª‚Á‚Ä‚È‚¯‚ê‚ÎAƒƒbƒZ[ƒWƒŒƒxƒ‹‚ÌWebView‚ğ
		/// </summary>
		public Page(int initDepth, bool showLink) 
		{
			InitializeComponent();
			showLine = showLink;
			// Generations 0 through initDepth each need a ring, so initDepth 2 gives 3 rings.
			depth = initDepth+1;
			// Double buffering keeps repaints after Invalidate from flickering.
			this.SetStyle(ControlStyles.DoubleBuffer, true);
			closeHandlers = new ArrayList();
			nodes = new Hashtable();
			colorMap = new Hashtable();
			showLinks = new Hashtable();
			showReverseLinks = new Hashtable();
			// Entries stay null until AddNode first sees that generation, and the drawing code
			// skips null rings.
			generations = new IList[depth];
			positions = new Point[depth][];
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.urlLabel = new System.Windows.Forms.Label();
			this.idleTimer = new System.Windows.Forms.Timer(this.components);
			this.nodeMenu = new System.Windows.Forms.ContextMenu();
			this.moveMenuItem = new System.Windows.Forms.MenuItem();
			this.openMenuItem = new System.Windows.Forms.MenuItem();
			this.linkMenuItem = new System.Windows.Forms.MenuItem();
			this.RLinkMenuItem = new System.Windows.Forms.MenuItem();
			this.SuspendLayout();
			// 
			// urlLabel
			// 
			this.urlLabel.AutoSize = true;
			this.urlLabel.BackColor = System.Drawing.Color.White;
			this.urlLabel.Location = new System.Drawing.Point(72, 96);
			this.urlLabel.Name = "urlLabel";
			this.urlLabel.Size = new System.Drawing.Size(34, 15);
			this.urlLabel.TabIndex = 1;
			this.urlLabel.Text = "label1";
			this.urlLabel.MouseUp += new System.Windows.Forms.MouseEventHandler(this.urlLabel_MouseUp);
			this.urlLabel.DoubleClick += new System.EventHandler(this.Page_DoubleClick);
			// 
			// idleTimer
			// 
			this.idleTimer.Interval = 300;
			this.idleTimer.Tick += new System.EventHandler(this.idleTimer_Tick);
			// 
			// nodeMenu
			// 
			this.nodeMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.openMenuItem,
																					 this.moveMenuItem,
																					 this.linkMenuItem,
																					 this.RLinkMenuItem});
			this.nodeMenu.Popup += new System.EventHandler(this.nodeMenu_Popup);
			// 
			// moveMenuItem
			// 
			this.moveMenuItem.Index = 1;
			this.moveMenuItem.Text = "移動(&M)";
			this.moveMenuItem.Click += new System.EventHandler(this.moveMenuItem_Click);
			// 
			// openMenuItem
			// 
			this.openMenuItem.Index = 0;
			this.openMenuItem.Text = "開く(&O)";
			this.openMenuItem.Click += new System.EventHandler(this.openMenuItem_Click);
			// 
			// linkMenuItem
			// 
			this.linkMenuItem.Index = 2;
			this.linkMenuItem.Text = "リンク(&L)";
			this.linkMenuItem.Click += new System.EventHandler(this.linkMenuItem_Click);
			// 
			// RLinkMenuItem
			// 
			this.RLinkMenuItem.Index = 3;
			this.RLinkMenuItem.Text = "リバースリンク(&R)";
			this.RLinkMenuItem.Click += new System.EventHandler(this.RLinkMenuItem_Click);
			// 
			// Page
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(586, 384);
			this.Controls.Add(this.urlLabel);
			this.KeyPreview = true;
			this.Name = "Page";
			this.Text = "Ever More";
			this.Resize += new System.EventHandler(this.Page_Resize);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Page_Closing);
			this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Page_KeyPress);
			this.Load += new System.EventHandler(this.Page_Load);
			this.DoubleClick += new System.EventHandler(this.Page_DoubleClick);
			this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Page_MouseUp);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.Page_Paint);
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Page_MouseMove);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// ÀŒ³ƒèƒWƒƒƒEƒBƒ“ƒhƒE‚Ì“o˜^
		/// </summary>
		public void AddCloseEventHandler(EventHandler h)
		{
			// Registered handlers are called from Page_Closing and on Esc.
			this.closeHandlers.Add(h);
		}

		/// <summary>
		/// ÀŒ³ƒèƒWƒƒƒEƒBƒ“ƒhƒE“o˜^‰ğœ
		/// </summary>
		public void RemoveCloseEventHandler(EventHandler h)
		{
			this.closeHandlers.Remove(h);
		}

		/// <summary>
		/// Node‚ğì‚é 
		/// </summary>
		public void AddNode(WebView wv, Node n)
		{
			if ( n.Generation == 0 ) {
				// The root's URL becomes the window title.
				this.Text = n.AbsoluteUri;
			}

			// The whole generation is taken from the WebView again, so every dot on this ring is
			// repositioned whenever one node is added.
			IList nodes = wv.GetNodes(n.Generation);
			this.generations[n.Generation] = nodes;

			// The position array is sized to the list's count at this moment.
			positions[n.Generation] = new Point[nodes.Count];
			RepositionCircle(n.Generation);
			this.Invalidate();
		}

		/// <summary>
		/// ‰~ó‚É“_“à•”‚Ì“_‚ğˆÚ“®‚³‚¹‚é
		/// </summary>
		private void RepositionCircle(int gen)
		{
			// A generation with no nodes yet has nothing to place.
			if ( positions[gen] == null ) {
				return;
			}

			// Dots are evenly spaced: 4 nodes give 90 degrees, at 0, 90, 180 and 270.
			double angle = 360.0 / positions[gen].Length;

			for ( int i = 0 ; i < positions[gen].Length ; i++ ) {
				// The radius is gen times distance, so generation 0 sits at the center; with
				// distance.Width 50, ring 2 has an x radius of 100.
				double x = Math.Cos(angle * i * D2R) * gen * distance.Width;
				double y = Math.Sin(angle * i * D2R) * gen * distance.Height;

				positions[gen][i].X = (int)x;
				positions[gen][i].Y = (int)y;
				// Angles are measured about the origin, so each point is shifted by the
				// client-area center.
				positions[gen][i].Offset(this.center.X, this.center.Y);
			}
		}

		/// <summary>
		/// ‰~‚ğ•`‚­
		/// </summary>
		private void DrawCircle(Graphics g, int gen)
		{
			Point[] ps = positions[gen];
			if ( ps == null ) {
				return;
			}

			for ( int i = 0 ; i < ps.Length ; i++ ) {
				// Dot i on the ring belongs to generations[gen][i]; the two arrays share indexes.
				DrawNode(g, ps[i], (Node)generations[gen][i]);
			}

			if ( showLine ) {
				// When lines are on, each node is joined to all of its parents.
				DrawLines(g, gen, false);
			}
		}

		/// <summary>
		/// ‚½‚Ô‘å‚«‚àˆêŸ‚Ü‚µ‚Ü‚µ
		/// </summary>
		private void ClearCircle(Graphics g, int gen)
		{
			Point[] ps = positions[gen];

			if ( ps == null ) {
				return;
			}

			if ( showLine ) {
				// Erases by painting lines and then dots in the background color.
				DrawLines(g, gen, true);
			}
			for ( int i = 0 ; i < ps.Length ; i++ ) {
				DrawNode(g, ps[i], null);
			}
		}

		/// <summary>
		/// ŸÃ‚Ìƒ‰ƒCƒ“‚ÂÁ‚·
		/// </summary>
		private void DrawLines(Graphics g, int gen, bool clear)
		{
			if ( generations[gen] == null ) {
				return;
			}

			for ( int i = 0 ; i < generations[gen].Count ; i++ ) {
				// Clearing uses the background color; otherwise the ring's genColors entry, which
				// has 8 colors, so gen must stay below 8.
				using ( Pen pen = clear ? new Pen(BackColor) : 
							new Pen(genColors[gen]) ) {
					Node n = (Node)generations[gen][i];
					Point p = positions[gen][i];

					foreach ( Node rn in n.GetReverseLinks() ) {
						// Each line runs from a parent's dot to this node's dot.
						g.DrawLine(pen, SearchPosition(rn), p);
					}
				}
			}
		}

		/// <summary>
		/// generations[i].Contains(n) == true	‚È‚çn‚Ì“_‚ğ•Ô‚·
		/// </summary>
		private Point SearchPosition(Node n)
		{
			// Searches every ring by reference; a node not found gives (0,0), the top-left corner.
			for ( int i = 0 ; i < generations.Length ; i++ ) {
				if ( generations[i] != null ) {
					for ( int j = 0 ; j < generations[i].Count ; j++ ) {
						if ( n == generations[i][j] ) {
							return positions[i][j];
						}
					}
				}
			}

			return new Point(0, 0);
		}

		/// <summary>
		/// Point‚És’¼kŒĞ‚È’¼Œa‚Ì‹éŒ`‚ğ•Ô‚·
		/// </summary>
		private Rectangle PtoR(Point p)
		{
			// NODE_WIDTH/2 is 2, so point (10,10) becomes a rectangle at (8,8) of size 5, covering
			// 8 through 12.
			p.Offset(-NODE_WIDTH/2, -NODE_WIDTH/2);
			return new Rectangle(p, new Size(NODE_WIDTH, NODE_WIDTH));
		}

		/// <summary>
		/// ‚»‚Ì“¯[Šj]‚Ìÿ•W‚ğ‚Ä‚«‚Æ‚¤‚É‚µ‚Ä•`‚­
		/// </summary>
		private void DrawNode(Graphics g, Point p, Node n)
		{
			// A null node paints the background color, erasing the dot.
			Color c = n == null ? BackColor : GetColor(n);

			using ( Brush b = new SolidBrush(c) ) {
				g.FillEllipse(b, PtoR(p));
			}
		}

		/// <summary>
		/// Node‚ğF‚É•ÏŠ·
		/// </summary>
		private Color GetColor(Node n)
		{
			// Colors are cached per host, so all pages of one host share a color.
			if ( colorMap.ContainsKey( n.Uri.Host ) ) {
				return (Color)colorMap[n.Uri.Host];
			}


			int id = n.Uri.Host.GetHashCode();
			// The low three bytes of the host's hash become red, green and blue: hash 0x00123456
			// gives R 0x56, G 0x34, B 0x12.
			Color col = Color.FromArgb(id&0xff, (id&0xff00)>>8 , (id&0xff0000)>>16);
			colorMap[n.Uri.Host] = col;

			return col;
		}

		/// <summary>
		/// “Ç‚İ‚İ
		/// </summary>
		private void Page_Load(object sender, EventArgs e)
		{
			// The URL label stays hidden until the cursor rests on a dot.
			urlLabel.Visible = false;

			InitSize();
		}

		/// <summary>
		/// Œ³‚Ì‘å‚«‚³‚ğİ’è
		/// </summary>
		private void Page_Resize(object sender, EventArgs e)
		{
			// After a resize the center and spacing change, so every ring is recomputed.
			InitSize();
			for ( int i = 0 ; i < depth ; i++ ) {
				RepositionCircle(i);
			}
			this.Invalidate();
		}

		/// <summary>
		/// Sets center to the middle of the client area and distance to the step between rings
		/// </summary>
		private void InitSize()
		{
			// A 586×384 client area with depth 3 gives center (293,192) and distance (144,93).
			Rectangle r = this.ClientRectangle;
			center = new Point(r.Width/2, r.Height/2);
			// The outer ring, generation depth-1, keeps its dots NODE_WIDTH inside the edges.
			distance = new Size((r.Width/2 - NODE_WIDTH) / (depth-1),
				(r.Height/2 - NODE_WIDTH) / (depth-1));
		}

		/// <summary>
		/// •`‰æ
		/// </summary>
		private void Page_Paint(object sender, PaintEventArgs e)
		{
			Graphics g = e.Graphics;

			// Link lines go first so the ring dots are painted over their ends.
			DrawLinks(g, showLinks);
			DrawLinks(g, showReverseLinks);

			for ( int i = 0 ; i < depth ; i++ ) {
				DrawCircle(g, i);
			}
		}

		private void DrawLinks(Graphics g, Hashtable h)
		{
			foreach ( DictionaryEntry e in h ) {
				if ( (bool)e.Value ) {
					// One method serves both tables; which table was passed decides forward or
					// reverse, and only entries set to true are drawn.
					if ( h.Equals(this.showLinks) ) {
						DrawLink(g, (Node)e.Key, false);
					}
					else {
						DrawReverseLink(g, (Node)e.Key, false);
					}
				}
			}
		}

		/// <summary>
		/// ‚±‚Ìæ‚ÌNode‚ğ“¾‚é
		/// </summary>
		private Node NodeByPosition(Point p)
		{
			// Inner rings are scanned first, so where dots overlap, the lower generation wins.
			Rectangle r = PtoR(p);
			for ( int i = 0 ; i < depth ; i++ ) {
				if ( positions[i] == null ) {
					continue;
				}
				for ( int j = 0 ; j < positions[i].Length ; j++ ) {
					if ( r.Contains(positions[i][j]) ) {
						return (Node)generations[i][j];
					}
				}
			}

			return null;
		}

		/// <summary>
		/// ƒ}ƒEƒXˆÚ“®ˆ—
		/// </summary>
		private void Page_MouseMove(object sender, MouseEventArgs e)
		{
			Rectangle crect = PtoR(new Point(e.X, e.Y));

			// lastMousePosition still holds the previous point, so if the cursor moved at most 2
			// pixels the label updates at once and the timer stops.
			if ( DisplayLabelIfNeed(crect) ) {
				idleTimer.Enabled = false;
				return ;
			}

			if ( lastUrlPosition.X != -1000 ) {	// 3.1 ‹ŠÛbH
				// The label is hidden once the cursor leaves the dot it was shown for.
				if ( !PtoR(lastUrlPosition).Contains(e.X, e.Y) ) {
					urlLabel.Visible = false;
				}
			}	

			/*
			 * lastMousePosition.X =  0; lastMousePosition.Y = 0;‚ÌŒã
			 * lastMousePosition.OffSet(e.X,e.Y)‚·‚é‚ÆA
			 * updt ‚É‚·‚é‚±‚Æ‚È‚­ÀsŒã‚³‚í‚Á‚Ä‚½ B
			 * “W‚º‚Ê¢k‚Ñ‚ÍŒyŸniŠJ”­ŠÂ‹«AŒ»ípjB
			 */ 
			this.lastMousePosition.X = e.X;
			// Stored after the test above, so the next move compares against this one.
			this.lastMousePosition.Y = e.Y;

			// Resting on a dot arms the 300 ms timer, which shows the label if the cursor is still
			// there.
			if ( NodeByPosition(lastMousePosition) != null ) {
				this.idleTimer.Enabled = true;
			}
		}


		/// <summary>
		/// ƒ^ƒCƒ}[Šèó
		/// </summary>
		private void idleTimer_Tick(object sender, EventArgs e)
		{
			// The timer fires only once for each arming.
			idleTimer.Enabled = false;
			// Cursor.Position is in screen coordinates and must be converted to client
			// coordinates.
			Rectangle crect = PtoR(PointToClient(Cursor.Position));
			DisplayLabelIfNeed(crect);
		}

		/// <summary>
		/// maybe NOP
		/// </summary>
		private bool DisplayLabelIfNeed(Rectangle crect)
		{
			// Returns true whenever the cursor is near the last point, even with no node there,
			// which also stops the timer in Page_MouseMove.
			if ( crect.Contains(lastMousePosition) ) {
				Node n = NodeByPosition(lastMousePosition);
				if ( n != null ) {
					urlLabel.Text = n.AbsoluteUri;
					lastUrlPosition = lastMousePosition;
					int x = lastUrlPosition.X;
					// Keeps the label inside the right edge: in a 586-wide area, a 200-wide label
					// at x 500 moves to 386, but never below 0.
					if ( x+urlLabel.Width > this.ClientRectangle.Width ) {
						x = this.ClientRectangle.Width - urlLabel.Width;
						if ( x < 0 ) {
							x = 0;
						}
					}

					int y = lastUrlPosition.Y;
					// The bottom is clamped the same way, but y has no floor at 0.
					if ( y+urlLabel.Height > this.ClientRectangle.Height ) {
						y = this.ClientRectangle.Height - urlLabel.Height;
					}
					urlLabel.SetBounds(x, y, 
						urlLabel.Width, urlLabel.Height);
					urlLabel.Visible = true;
				}							
				return true;
			}

			return false;
		}



		/// <summary>
		/// …‚İƒNƒŠƒbƒN‚Å‚¢‚¯‚³‚¨‚Æ
		/// </summary>
		private void Page_DoubleClick(object sender, EventArgs e)
		{
			Point mouse = this.PointToClient(Cursor.Position);
			if ( PtoR(mouse).Contains(lastMousePosition) ) {
				Node n = NodeByPosition(lastMousePosition);
				if ( n != null ) {
					// depth-1 undoes the +1 in the constructor, so the new crawl uses the same
					// level.
					new WebView(n.Uri, depth-1, showLine);
				}
			}
		}

		/// <summary>
		/// ”O‚Ì‚½‚ßƒL[ƒ{[ƒhƒNƒŠƒbƒN‚Å‚à‚Â—LŒø‰»
		/// </summary>
		private void urlLabel_MouseUp(object sender, MouseEventArgs e)
		{
			if ( e.Button == MouseButtons.Right ) {
				// The label covers the dot, so right-clicking it must also open the menu.
				nodeMenu.Show(this, PointToClient(Cursor.Position));
			}
		}

		/// <summary>
		/// 1‹ÉD–w‰»”\‰Â”\H
		/// </summary>
		private void Page_MouseUp(object sender, MouseEventArgs e)
		{
			if ( e.Button == MouseButtons.Right ) {
				// Opens the menu only when the right-click is on the dot whose URL was last shown.
				if ( PtoR(new Point(e.X, e.Y)).Contains(this.lastUrlPosition) ) {
					Node n = this.NodeByPosition(lastUrlPosition);
					if ( n != null ) {
						nodeMenu.Show(this, PointToClient(Cursor.Position));
					}
				}
			}
		}

		/// <summary>
		/// ƒƒjƒ…[‘I‘ğiˆÚ“®j
		/// </summary>
		private void moveMenuItem_Click(object sender, EventArgs e)
		{
			// Menu actions use lastUrlPosition, the dot whose label was last shown, not where the
			// menu was clicked.
			Node n = NodeByPosition(lastUrlPosition);
			if ( n != null ) {
				new WebView(n.Uri, depth-1, showLine);
			}
		}

		/// <summary>
		/// ƒƒjƒ…[‘I‘ğiŠJ‚­j
		/// </summary>
		private void openMenuItem_Click(object sender, EventArgs e)
		{
			Node n = NodeByPosition(lastUrlPosition);
			if ( n != null ) {
				// Process.Start is given the URL string itself.
				System.Diagnostics.Process.Start(n.AbsoluteUri);
			}
		}

		/// <summary>
		/// “o˜^‚³‚ê‚Ä‚¢‚éÀŒ³ƒèƒWƒƒƒEƒBƒ“ƒhƒE‚ÉƒƒbƒZ[ƒW‚ğo‚·
		/// </summary>
		private void Page_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			EventArgs eArg = new EventArgs();
			// Handlers run in registration order; e.Cancel is left untouched, so closing always
			// goes ahead.
			foreach ( EventHandler h in this.closeHandlers ) {
				h(this, eArg);
			}
		}

		/// <summary>
		/// ƒƒjƒ…[‘I‘ğiƒŠƒ“ƒN‚Ì•ÏXj
		/// </summary>
		private void linkMenuItem_Click(object sender, EventArgs e)
		{
			DrawLinkByMenu((MenuItem)sender, false);
		}

		/// <summary>
		/// ƒƒjƒ…[‘I‘ğiƒŠƒo[ƒXƒŠƒ“ƒN‚Ì•ÏXj
		/// </summary>
		private void RLinkMenuItem_Click(object sender, EventArgs e)
		{
			DrawLinkByMenu((MenuItem)sender, true);
		}	

		/// <summary>
		/// ƒƒjƒ…[‚©‚çƒŠƒ“ƒN‚ğİ’è‚·‚é
		/// </summary>
		/// <param name="mi">•`‰æ‘Oƒmƒhå–¼Hj</param>
		/// <param name="reverse">ƒŠƒo[ƒXƒŠƒ“ƒN‚©‚Ç‚¤‚©</param>
		private void DrawLinkByMenu(MenuItem mi, bool reverse)
		{
			Node n = NodeByPosition(lastUrlPosition);
			if ( n != null ) {
				// The item's state before the toggle decides: if checked, the lines are shown, so
				// they are redrawn in the background color to erase them.
				Graphics g = CreateGraphics();
				if ( reverse ) {
					DrawReverseLink(g, n, mi.Checked);
				} else {
					DrawLink(g, n, mi.Checked);
				}
				g.Dispose();

				if ( reverse ) {
					// The new state is stored so Page_Paint keeps drawing or skipping these lines
					// after later repaints.
					this.showReverseLinks[n] = !mi.Checked;
				} else {
					this.showLinks[n] = !mi.Checked;
				}
				mi.Checked = !mi.Checked;
			}
		}

		/// <summary>
		/// DrawLink‚ÆDrawReveseLink“ä‚©‚İ‚½‚¢‚È‚Ì‰“‚·‚¬
		/// </summary>
		/// <param name="clear">Á‚·‚Ì‚©‚Ç‚¤‚©</param>
		private void DrawLink(Graphics g, Node n, bool clear)
		{
			Point my = SearchPosition(n);

			// Forward links take the color of the child ring, genColors[n.Generation+1].
			using ( Pen pen = clear ? new Pen(this.BackColor) : 
						new Pen(genColors[n.Generation+1]) ) {
				foreach ( Node node in n.GetLinks() ) {
					g.DrawLine(pen, SearchPosition(node), my);
				}
			}
		}

		/// <summary>
		/// DrawLink‚ÆDrawReveseLink“ä‚©‚İ‚½‚¢‚È‚Ì‰“‚·‚¬
		/// </summary>
		/// <param name="clear">Á‚·‚Ì‚©‚Ç‚¤‚©</param>
		private void DrawReverseLink(Graphics g, Node n, bool clear)
		{
			Point my = SearchPosition(n);

			if ( clear ) {
				using ( Pen clearpen = new Pen(this.BackColor) ) {
					foreach ( Node node in n.GetReverseLinks() ) {
						g.DrawLine(clearpen, SearchPosition(node), my);
					}
				}
			} else {
				foreach ( Node node in n.GetReverseLinks() ) {
					// Each reverse line takes the color of that parent's generation.
					using ( Pen pen = new Pen(genColors[node.Generation]) ) {
						g.DrawLine(pen, SearchPosition(node), my);
					}
				}
			}
		}

		/// <summary>
		/// ƒƒjƒ…[‚ª‚Å‚éİ’è
		/// </summary>
		private void nodeMenu_Popup(object sender, System.EventArgs e)
		{
			Node n = NodeByPosition(lastUrlPosition);
			if ( n != null ) {
				// Indexes 2 and 3 are the link and reverse-link items, following the order given
				// to MenuItems.AddRange.
				CheckItem((ContextMenu)sender, n, 2);
				CheckItem((ContextMenu)sender, n, 3);
			}
		}
		
		/// <summary>
		/// ƒƒjƒ…[‚Ìæ“ª‚Ö‚Ìƒ`ƒFƒbƒN“ü‚ê
		/// </summary>
		private void CheckItem(ContextMenu c, Node n, int index)
		{
			Hashtable table;
			switch ( index ) {	// n‘È‚È¤a
				case 2:
					table = showLinks;
					break;
				case 3:
					table = showReverseLinks;
					break;
				default:
					return;
			}

			bool b = false;
			// A node not yet in the table counts as unchecked, and false is stored so the table
			// has an entry for it.
			if ( table.ContainsKey(n) ) {
				b = (bool)table[n];
			}

			c.MenuItems[index].Checked = b;
			table[n] = b;
		}

		/// <summary>
		/// ´ÙëÈA‹ A‚¸A‰˜ˆãH
		/// </summary>
		private void Page_KeyPress(object sender, KeyPressEventArgs e)
		{
			switch ( e.KeyChar ) {
				// Esc notifies the same handlers as Page_Closing, but it does not close the
				// form.
				case (char)Keys.Escape:
					EventArgs eArg = new EventArgs();
					foreach ( EventHandler h in closeHandlers ) {
						h(this, eArg);
					}
					break;
			}
		}
	}
}
