/*
 * Tests for the map windows and their nodes, run against pages served on localhost by Site, which
 * records each request's path and referrer and can hold every response through Gate. FilteredHosts
 * is registered for two address prefixes, so any attempt to read those hosts is logged in Asked
 * instead of being sent to that host. Each test builds a site, starts a WebView directly or
 * through StartForm, and pumps the Windows Forms message loop on its own thread until a condition
 * holds. It then checks node generations, links, the paths the server saw, or pixels painted on
 * the Page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Forms are made and pumped on the test's own thread, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EverMore.Tests
{
	/// <summary>
	/// Pages served on localhost; records the path and referrer of each request
	/// </summary>
	public sealed class Site : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		/// <summary>
		/// Keys carry a leading slash so they match Url.AbsolutePath; the value pairs the content
		/// type with the body.
		/// </summary>
		private readonly Dictionary<string, KeyValuePair<string, byte[]>> pages =
			new Dictionary<string, KeyValuePair<string, byte[]>>();
		/// <summary>
		/// Both collections are written from listener threads under a lock on Requested. Referers
		/// keeps the last Referer header per path, which is null when the header is absent.
		/// </summary>
		public readonly List<string> Requested = new List<string>();
		public readonly Dictionary<string, string> Referers = new Dictionary<string, string>();
		/// <summary>Holds every response while reset</summary>
		public readonly ManualResetEvent Gate = new ManualResetEvent(true);
		public readonly string Root;

		public Site()
		{
			// Binding port 0 lets the system pick an unused loopback port. It is released at once
			// so the HttpListener can claim it under the Root prefix.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			Root = "http://localhost:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
			free.Stop();
			listener.Prefixes.Add(Root);
			listener.Start();
			// Serve starts the next accept itself, so this single call keeps the listener
			// answering until it is closed.
			listener.BeginGetContext(Serve, null);
		}

		public string Link(string path)
		{
			return "<a href=\"" + Root + path + "\">" + path + "</a>\n";
		}

		public void Add(string path, string contentType, byte[] body)
		{
			// Adding a path again replaces its page.
			pages["/" + path] = new KeyValuePair<string, byte[]>(contentType, body);
		}

		/// <summary>A UTF-8 page linking to each path</summary>
		public void Add(string path, params string[] links)
		{
			// Add("b") with no links serves an empty HTML body.
			Add(path, "text/html; charset=utf-8",
				Encoding.UTF8.GetBytes(string.Concat(links.Select(Link))));
		}

		public int Count(string path)
		{
			lock ( Requested ) {
				// Count("") counts requests for the root.
				return Requested.Count(p => p == "/" + path);
			}
		}

		private void Serve(IAsyncResult ar)
		{
			HttpListenerContext c;
			try {
				c = listener.EndGetContext(ar);
				// The next accept is started before this request is handled, so several requests
				// can wait on Gate at once.
				listener.BeginGetContext(Serve, null);
			} catch ( Exception ) {
				return; // the listener was closed
			}
			string path = c.Request.Url.AbsolutePath;
			// The request is recorded before Gate is waited on, so a test can see that a read
			// arrived while its response is still held.
			lock ( Requested ) {
				Requested.Add(path);
				Referers[path] = c.Request.Headers["Referer"];
			}
			Gate.WaitOne();
			KeyValuePair<string, byte[]> page;
			if ( pages.TryGetValue(path, out page) ) {
				c.Response.ContentType = page.Key;
				c.Response.OutputStream.Write(page.Value, 0, page.Value.Length);
			} else {
				// An unknown path gets a 404 with no body.
				c.Response.StatusCode = 404;
			}
			c.Response.Close();
		}

		public void Dispose()
		{
			// Releasing Gate first lets any held handlers finish before the listener closes.
			Gate.Set();
			listener.Close();
		}
	}

	/// <summary>
	/// Answers in place of the network for hosts that Node must never read
	/// </summary>
	public class FilteredHosts : IWebRequestCreate
	{
		/// <summary>
		/// Static and shared by every test, so it also records asks left over from earlier tests.
		/// </summary>
		public static readonly List<Uri> Asked = new List<Uri>();

		public WebRequest Create(Uri uri)
		{
			lock ( Asked ) {
				Asked.Add(uri);
			}
			// The caller receives a request aimed at localhost port 1 rather than the address it
			// asked for.
			return WebRequest.CreateHttp("http://localhost:1/");
		}
	}

	public class MapTests : IDisposable
	{
		private readonly Site site = new Site();

		static MapTests()
		{
			// Prefix registration applies to the whole process, and the static constructor runs it
			// once, before the first test.
			WebRequest.RegisterPrefix("http://www.search.example/", new FilteredHosts());
			WebRequest.RegisterPrefix("http://10.0.0.1/", new FilteredHosts());
		}

		public void Dispose()
		{
			// The forms are copied to an array because closing a form removes it from OpenForms
			// while the loop would still be enumerating it.
			foreach ( Form f in Application.OpenForms.Cast<Form>().ToArray() ) {
				f.Close();
			}
			site.Dispose();
		}

		private static bool Pump(Func<bool> done, int ms = 10000)
		{
			// Conditions are polled every 10 ms, with DoEvents letting work posted to this thread
			// run in between. The final done() still counts a condition that becomes true just at
			// the deadline.
			DateTime end = DateTime.Now.AddMilliseconds(ms);
			while ( !done() && DateTime.Now < end ) {
				Application.DoEvents();
				Thread.Sleep(10);
			}
			return done();
		}

		/// <summary>Pumps messages for a while, long enough for any late read to arrive</summary>
		private static void Settle()
		{
			// The condition is never true, so this always pumps for the full second.
			Pump(() => false, 1000);
		}

		private static T Field<T>(object o, string name)
		{
			// Reads a non-public instance field of the object's runtime type by name.
			return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		/// <summary>Raises a control's own event, as a double-click or a key press does</summary>
		private static void Raise(Control control, string onEvent, EventArgs e)
		{
			// Calls Control's protected On… method by name, so the handlers run without real
			// input.
			typeof(Control).GetMethod(onEvent, BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(control, new object[] { e });
		}

		private static Page LastPage()
		{
			// The most recently opened Page.
			return Application.OpenForms.OfType<Page>().Last();
		}

		/// <summary>Starts the crawl as a user does, through the start window</summary>
		private WebView Go(StartForm start, int level)
		{
			start.Show();
			start.Controls["urlText"].Text = site.Root;
			((NumericUpDown)start.Controls["depthUD"]).Value = level;
			((Button)start.Controls["goButton"]).PerformClick();
			// wv is a private field of StartForm that is set by the Go click.
			return Field<WebView>(start, "wv");
		}

		private WebView Crawl(int level, bool showLink, int gen1Count)
		{
			WebView wv = new WebView(new Uri(site.Root), level, showLink);
			// Waits until generation 1 has the expected count, then settles so any late reads of
			// later generations can arrive before the checks.
			Assert.True(Pump(() => wv.GetNodes(1).Count == gen1Count));
			Settle();
			return wv;
		}

		private static Bitmap Paint(Page page)
		{
			Bitmap b = new Bitmap(page.ClientSize.Width, page.ClientSize.Height);
			page.DrawToBitmap(b, new Rectangle(Point.Empty, page.ClientSize));
			return b;
		}

		private static Point Center(Page page)
		{
			return new Point(page.ClientSize.Width / 2, page.ClientSize.Height / 2);
		}

		/// <summary>Centres of the dots painted on the row through the middle of the page</summary>
		private static List<int> RowDots(Page page)
		{
			// A run of non-background pixels counts as one dot, and its centre is (from + x - 1) /
			// 2. For example, if pixels 10 to 14 differ and pixel 15 is background, the centre is
			// 12. Letting x reach Width, where dot is false, closes a run that touches the right
			// edge.
			List<int> dots = new List<int>();
			using ( Bitmap b = Paint(page) ) {
				int y = Center(page).Y, back = page.BackColor.ToArgb(), from = -1;
				for ( int x = 0 ; x <= b.Width ; x++ ) {
					bool dot = x < b.Width && b.GetPixel(x, y).ToArgb() != back;
					if ( dot && from < 0 ) {
						from = x;
					} else if ( !dot && from >= 0 ) {
						dots.Add((from + x - 1) / 2);
						from = -1;
					}
				}
			}
			return dots;
		}

		private static Color PixelRightOfCenter(Page page)
		{
			using ( Bitmap b = Paint(page) ) {
				Point c = Center(page);
				return b.GetPixel(c.X + 20, c.Y);
			}
		}

		/// <summary>Rests the pointer on a point of the page until it shows the address</summary>
		private static void Hover(Page page, Point p, string address)
		{
			Control label = page.Controls["urlLabel"];
			// Moves the real cursor, so the page only sees the move once messages are pumped.
			Cursor.Position = page.PointToScreen(p);
			Assert.True(Pump(() => label.Visible && label.Text == address));
		}

		[Fact]
		public void GoMapsEachAddressOnceWithLinksAndReverseLinks()
		{
			// The root links to a twice, to b, and to itself, and b links back to the root.
			site.Add("", "a", "a", "b", "");
			site.Add("a");
			site.Add("b", "");
			WebView wv = Go(new StartForm(), 2);
			Assert.True(Pump(() => site.Count("a") + site.Count("b") == 2 &&
				wv.GetNodes(0).Cast<Node>().Single().GetReverseLinks().Cast<Node>().Any()));
			Settle();

			Node root = wv.GetNodes(0).Cast<Node>().Single();
			Node[] gen1 = wv.GetNodes(1).Cast<Node>().ToArray();
			Assert.Equal(new[] { site.Root + "a", site.Root + "b" }, gen1.Select(n => n.AbsoluteUri));
			Assert.Empty(wv.GetNodes(2));
			Assert.Equal(gen1, root.GetLinks().Cast<Node>().OrderBy(n => n.AbsoluteUri));
			Assert.Equal(new[] { root }, gen1[0].GetReverseLinks().Cast<Node>());
			Assert.Equal(new[] { root }, gen1[1].GetReverseLinks().Cast<Node>());
			// The root's link to itself is not among its reverse links; only b's link is.
			Assert.Equal(new[] { gen1[1] }, root.GetReverseLinks().Cast<Node>());
			Assert.Equal(1, site.Count(""));
			Assert.Equal(site.Root, LastPage().Text);
		}

		[Fact]
		public void LevelAndFilteredHostsAreShownButNotRead()
		{
			// Generation 1 holds a plus the two filtered hosts, which explains the count of 3.
			site.Add("", "text/html", Encoding.UTF8.GetBytes(site.Link("a") +
				"<a href=\"http://www.search.example/\">s</a> <a href='http://10.0.0.1/'>n</a>"));
			site.Add("a", "leaf");
			WebView wv = Crawl(2, false, 3);
			Assert.Equal(new[] { site.Root + "leaf" },
				wv.GetNodes(2).Cast<Node>().Select(n => n.AbsoluteUri));
			// Generation-2 nodes such as leaf are shown but never requested, and the filtered
			// hosts are never read either.
			Assert.Equal(new[] { "/", "/a" }, site.Requested);
			Assert.Empty(FilteredHosts.Asked);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ResponseCharsetOrByteOrderMarkDecodesPage(bool utf8WithMark)
		{
			string html = "<a href=\"" + site.Root + "caf\u00e9\">x</a>";
			// Both bodies are served under an iso-8859-1 header. In the UTF-8 case the byte order
			// mark must win over the header for é to decode correctly.
			byte[] body = utf8WithMark ?
				Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(html)).ToArray() :
				Encoding.GetEncoding("iso-8859-1").GetBytes(html);
			site.Add("", "text/html; charset=iso-8859-1", body);
			WebView wv = Crawl(1, false, 1);
			// Compared through Uri so that é is in its percent-escaped form.
			Assert.Equal(new Uri(site.Root + "caf\u00e9").AbsoluteUri,
				((Node)wv.GetNodes(1)[0]).AbsoluteUri);
		}

		[Fact]
		public void ReferrerReachesServer()
		{
			site.Add("", "a");
			site.Add("a");
			new WebView(new Uri(site.Root), 2, false);
			Assert.True(Pump(() => site.Count("a") == 1));
			// The start page is read with no Referer, and a is read with the start page's address
			// as its Referer.
			Assert.Null(site.Referers["/"]);
			Assert.Equal(site.Root, site.Referers["/a"]);
		}

		[Theory]
		[InlineData("stop")]
		[InlineData("close")]
		[InlineData("esc")]
		[InlineData("close while adding")]
		public void StopCloseAndEscEndTheCrawl(string how)
		{
			site.Add("", "a");
			site.Add("a", "b");
			// Holding every response keeps the root's read in flight while the crawl is stopped.
			site.Gate.Reset();
			StartForm start = new StartForm();
			WebView wv = Go(start, 2);
			Assert.True(Pump(() => site.Count("") == 1));
			Page page = LastPage();
			if ( how == "stop" ) {
				((Button)start.Controls["stopButton"]).PerformClick();
			} else if ( how == "close" ) {
				page.Close();
			} else if ( how == "esc" ) {
				Raise(page, "OnKeyPress", new KeyPressEventArgs((char)27));
			} else {
				// The read of the start page has passed the stop check and waits for the table of
				// nodes while the window closes.
				lock ( Field<object>(wv, "nodes") ) {
					site.Gate.Set();
					Settle();
					page.Close();
				}
			}
			site.Gate.Set();
			Settle();
			// A page made after the stop check is still linked from the start page.
			int late = how == "close while adding" ? 1 : 0;
			// Without the late page, stopping leaves no generation-1 nodes, no links from the
			// root, and no read of a.
			Assert.Equal(late, wv.GetNodes(1).Count);
			Assert.Equal(late, ((Node)wv.GetNodes(0)[0]).Count);
			Assert.Equal(late, site.Count("a"));
			Assert.Empty(wv.GetNodes(2));
		}

		[Fact]
		public void ShowLinkPaintsLinesFromLinkingPages()
		{
			site.Add("", "a", "b");
			Crawl(1, true, 2);
			// With showLink, the root's lines to a and b pass 20 px right of centre in BlueViolet.
			Assert.Equal(Color.BlueViolet.ToArgb(), PixelRightOfCenter(LastPage()).ToArgb());
		}

		[Fact]
		public void ShowLinkDrawsWhilePagesAddTheirLinks()
		{
			string[] pages = Enumerable.Range(0, 100).Select(i => "p" + i).ToArray();
			string[] shared = Enumerable.Range(0, 30).Select(i => "q" + i).ToArray();
			site.Add("", pages);
			foreach ( string p in pages ) {
				site.Add(p, shared);
			}
			new WebView(new Uri(site.Root), 2, true);
			// The window repaints all the while the pages add their reverse links.
			Assert.True(Pump(() => {
				Paint(LastPage()).Dispose();
				return pages.All(p => site.Count(p) == 1);
			}));
			Settle();
		}

		[Fact]
		public void RingsFitTheWindowAndFollowResize()
		{
			site.Add("", "a", "b");
			site.Add("a", "c", "d");
			WebView wv = Crawl(2, false, 2);
			Assert.True(Pump(() => wv.GetNodes(2).Count == 2));
			Page page = LastPage();
			foreach ( Size size in new[] { page.ClientSize, new Size(300, 200) } ) {
				page.ClientSize = size;
				// Gives the resized window time to repaint.
				Pump(() => false, 300);
				// Generation 2 outermost, then generation 1 halfway, then the start page.
				List<int> dots = RowDots(page);
				// Five dots: c and d, then a and b, then the root. dots[3] is not checked. At 300
				// by 200, dots[1] must lie between 72 and 78, and dots[4] must be at 262 or
				// beyond.
				Assert.Equal(5, dots.Count);
				Assert.InRange(dots[0], 0, size.Width / 8);
				Assert.InRange(dots[1], size.Width / 4 - 3, size.Width / 4 + 3);
				Assert.Equal(size.Width / 2, dots[2]);
				Assert.InRange(dots[4], size.Width * 7 / 8, size.Width - 1);
			}
		}

		[Fact]
		public void RestingOnADotShowsItsAddress()
		{
			site.Add("", "a");
			Crawl(1, false, 1);
			Page page = LastPage();
			Hover(page, Center(page), site.Root);
			Hover(page, new Point(RowDots(page)[1], Center(page).Y), site.Root + "a");
		}

		[Theory]
		[InlineData("double-click")]
		[InlineData("move")]
		public void DoubleClickAndMoveOpenMapFromThatPageAtSameLevel(string how)
		{
			site.Add("", "a");
			site.Add("a", "b");
			// At level 1 neither a nor b is read, so the single read of a below comes from the new
			// map. Because that map also has level 1, b stays unread.
			Crawl(1, false, 1);
			Page page = LastPage();
			Point dot = new Point(RowDots(page)[1], Center(page).Y);
			Hover(page, dot, site.Root + "a");
			if ( how == "move" ) {
				Field<MenuItem>(page, "moveMenuItem").PerformClick();
			} else {
				// The address label now lies under the pointer and takes the double-click.
				Raise(page.GetChildAtPoint(dot) ?? page, "OnDoubleClick", EventArgs.Empty);
			}
			Assert.True(Pump(() => LastPage() != page && LastPage().Text == site.Root + "a"));
			Settle();
			Assert.Equal(1, site.Count("a"));
			Assert.Equal(0, site.Count("b"));
		}

		[Theory]
		[InlineData("linkMenuItem", 0)]
		[InlineData("RLinkMenuItem", 1)]
		public void LinkAndReverseLinkToggleThatPagesLines(string item, int dot)
		{
			site.Add("", "a");
			Crawl(1, false, 1);
			Page page = LastPage();
			// The link lines of the root, at dot 0, are BlueViolet, and the reverse-link lines of
			// a are Blue.
			Color line = dot == 0 ? Color.BlueViolet : Color.Blue;
			Hover(page, new Point(RowDots(page)[dot], Center(page).Y), site.Root + (dot == 0 ? "" : "a"));
			MenuItem mi = Field<MenuItem>(page, item);
			foreach ( bool on in new[] { true, false } ) {
				// Each click flips Checked and toggles the lines, so the pixel returns to the
				// background colour on the second pass.
				mi.PerformClick();
				Assert.Equal(on, mi.Checked);
				Assert.Equal(on ? line.ToArgb() : page.BackColor.ToArgb(),
					PixelRightOfCenter(page).ToArgb());
			}
		}
	}
}
