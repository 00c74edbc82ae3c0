/*
 * Builds one vertex of a crawled link graph and fetches its page. StartRead creates an
 * AsyncBuffer, which sends the HTTP request and reads the body in chunks through chained
 * callbacks. When the body ends, AsyncBuffer decodes it and passes the text to CreateLinks.
 * CreateLinks asks the owner WebView for a child Node at the next generation for each new absolute
 * http link, keeps it keyed by URI, and tells the child about this page through AddReverse.
 * Because the callbacks add reverse links while the window may be drawing them, reverseLinks is
 * guarded by a lock.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;

namespace EverMore
{
	/// <summary>
	/// Node ‚Ì å —˜Ç æŒk
	/// </summary>
	public class Node:IEnumerable,IComparable
	{
		/// <summary>
		/// Each BeginRead asks for at most this many bytes, so a page arrives as a series of chunks
		/// of up to 3200 bytes appended to memBuff.
		/// </summary>
		private const int BUFF_SIZE = 3200;//°

		private WebView owner;
		private Uri uri;
		private Hashtable links;
		private ArrayList reverseLinks;
		private AsyncBuffer buffer;
		/// <summary>
		/// Distance from the start page: 0 for the root, and parent's generation plus one for every
		/// child made in CreateLinks.
		/// </summary>
		private int generation;

		/// <summary>
		/// •W€‚Ì•\Œ»Œ`®‚ğì‚é
		/// </summary>
		private static readonly Regex ANCHOR = new
			Regex("<\\s*[aA]\\s+(?i:href)\\s*=\\s*(\"|')?(http://[^\"' ]+).*?>");

		/// <summary>
		/// Šâ‚É•K—v‚È‚¢‚µ‚Ä‚È‚¢URL‚ğ\‚·•¶š—ñ
		/// </summary>
		private static readonly Regex[] FILTERS = {
			new Regex("\\.(?i:yahoo)\\.[cC]"),
			new Regex("\\.(?i:google)\\.[cC]"),
			new Regex("\\.(?i:search)\\."),
			new Regex("\\.(?i:amazon)\\.[cC]"),
			new Regex("\\.(?i:goo)\\.(?i:ne)\\.(?i:jp)"),
			new Regex("\\.(?i:excite)\\."),
			new Regex("(?i:www\\.infoseek\\.co\\.jp)"),
			new Regex("\\d+\\.\\d+\\.\\d+\\.\\d+")
		};

		/// <summary>
		/// ƒRƒ“ƒXƒgƒ‰ƒNƒ^ 
		/// </summary>
		/// <param name="initOwner">o—Í</param>
		/// <param name="initUri">ÅÍ‚ÌUri</param>
		public Node(WebView initOwner, Uri initUri, int initgen)
		{
			// No network work happens here; nothing is fetched until StartRead is called.
			this.generation = initgen;

			links = new Hashtable();
			reverseLinks = new ArrayList();
			owner = initOwner;

			uri = initUri;
		}

		/// <summary>
		/// ì¬
		/// </summary>
		public void StartRead(string reff)
		{
			// With owner.Depth 2, generations 0 and 1 are fetched and generation-2 nodes stay as
			// unread leaves with no links; a filtered host is never read either.
			if ( !Filtered(uri) && generation < owner.Depth ) {
				buffer = new AsyncBuffer(this, reff);
			}
		}

		/// <summary>
		/// ƒtƒBƒ‹ƒ^‚É‚©‚©‚é‚©‚Ç‚¤‚©
		/// </summary>
		private bool Filtered(Uri uri)
		{
			// The root is never filtered, so the URL the user typed is always read.
			if ( this.generation == 0 ) {
				return false;
			}

			for ( int i = 0 ; i < FILTERS.Length ; i++ ) {
				if ( FILTERS[i].IsMatch(uri.Host) ) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// URI
		/// </summary>
		public Uri Uri
		{
			get {
				return uri;
			}
		}

		/// <summary>
		/// Šª‚èU‚ç‚ê‚Ä‚¢‚éƒŠƒ“ƒN‚Ì”
		/// </summary>
		public int Count
		{
			get {
				return links.Count;
			}
		}

		/// <summary>
		/// ‘ã”
		/// </summary>
		public int Generation
		{
			get {
				return generation;
			}
		}

		/// <summary>
		/// ÅÍ‚Ì“o˜^
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			// Enumerates the Hashtable itself, so items are DictionaryEntry pairs of absolute URI
			// string and child Node; use GetLinks for the Nodes alone.
			return links.GetEnumerator();
		}

		/// <summary>
		/// Šª‚èU‚ç‚ê‚Ä‚¢‚éƒŠƒ“ƒN
		/// </summary>
		public IEnumerable GetReverseLinks()
		{
			// A copy, since reading pages still add to the list while the window draws it.
			lock ( this.reverseLinks ) {
				return this.reverseLinks.ToArray();
			}
		}

		/// <summary>
		/// ‹ts‚«‚ÌƒŠƒ“ƒN
		/// </summary>
		public IEnumerable GetLinks()
		{
			// Returns the Hashtable's live Values collection without a copy or a lock, unlike
			// GetReverseLinks.
			return links.Values;
		}

		/// <summary>
		/// Hashtable‚ÌƒL[
		/// </summary>
		public string AbsoluteUri
		{
			get {
				// This string is the key in links and the duplicate test in CreateLinks.
				return uri.AbsoluteUri;
			}
		}

		/// <summary>
		/// ƒŠ[ƒXƒŠƒ“ƒN‚É“o˜^
		/// </summary>
		private void AddReverse(Node n)
		{
			// A page linking to itself is not recorded as its own referrer.
			if ( n.Equals(this) ) {
				return;
			}

			// Several parents' read callbacks can reach the same child; the lock serializes them
			// and Contains keeps each referrer once.
			lock ( this.reverseLinks ) {
				if ( !this.reverseLinks.Contains(n) ) {
					this.reverseLinks.Add(n);
				}
			}
		}

		/// <summary>
		/// ƒŠƒ“ƒN‚ğì¬‚·‚é
		/// </summary>
		private void CreateLinks(string html)
		{
			MatchCollection matches = ANCHOR.Matches(html);

			foreach ( Match match in matches ) {
				string link = match.Groups[2].Value;
				Uri u;
				try {
					u = new Uri(link);
				} catch ( UriFormatException ) {
					// A malformed URL is skipped and the rest of the page is still processed.
					continue;
				}
				// The same target linked twice from one page yields one child, since the key is
				// its AbsoluteUri.
				if ( u.Scheme.Equals(Uri.UriSchemeHttp) &&
					!links.ContainsKey(u.AbsoluteUri) ) {
					// This page's URI becomes the child's Referer; a null result from CreateNode
					// means no link is recorded.
					Node node = owner.CreateNode(u, this.AbsoluteUri, this.generation+1);

					if ( node != null &&
						!node.Equals(this) ) {
						links.Add(u.AbsoluteUri, node);
						// The child learns its parent here; Page draws these reverse links as
						// lines back to the parents.
						node.AddReverse(this);
					}
				}
			}
		}

		/// <summary>
		/// ”äŠr
		/// </summary>
		public int CompareTo(Object obj)
		{
			// Only an object of exactly type Node is accepted; null and any other type throw
			// ArgumentException.
			if ( obj == null || !typeof(Node).Equals(obj.GetType()) ) {
				throw new ArgumentException("bad type of "+obj);
			}

			// Nodes sort by ordinary string comparison of their absolute URIs.
			return this.AbsoluteUri.CompareTo(((Node)obj).AbsoluteUri);
		}

		/// <summary>
		/// WebResponse ‚ğˆ—‚·‚é
		/// </summary>
		internal class AsyncBuffer
		{
			/// <summary>
			/// Captures the text after "charset=" when a ';' precedes it, so "text/html;
			/// charset=utf-8" gives "utf-8".
			/// </summary>
			static private readonly Regex CHARSET =
				new Regex(".+;\\s*(?i:charset)\\s*=\\s*(\\w.+)$");

			private Stream respStream;
			private MemoryStream memBuff;
			private Encoding encoding;
			private Byte[] buffer;
			private HttpWebRequest request;
			private Node owner;

			/// <summary>
			/// ƒRƒ“ƒXƒgƒ‰ƒNƒ^
			/// </summary>
			internal AsyncBuffer(Node o, string reff)
			{
				// The request starts at once, and this object carries the request, buffers and
				// owner through every callback.
				this.owner = o;
				this.memBuff = new MemoryStream();
				this.buffer = new Byte[BUFF_SIZE];

				this.request = (HttpWebRequest)WebRequest.Create(o.uri);				
				// The Referer header names the page whose link led here.
				this.request.Referer = reff;

				try { 
					// Passing this as the state lets the static RespCallback find the instance.
					request.BeginGetResponse(new AsyncCallback(RespCallback), this);
				} catch ( WebException e ) {
					Console.WriteLine(e.StackTrace);
					return;
				}
			}

			/// <summary>
			/// “Ç‚İ‚İƒR[ƒ‹ƒoƒbƒN
			/// </summary>
			private static void RespCallback(IAsyncResult ar)
			{
				AsyncBuffer ab = (AsyncBuffer)ar.AsyncState;
				ab.GotResponse(ar);
			}

			/// <summary>
			/// ƒŠƒZƒvƒXƒRƒ‹ƒoƒbƒN
			/// </summary>
			private void GotResponse(IAsyncResult ar)
			{
				WebResponse resp;
				try {
					// An error status makes EndGetResponse throw WebException, so reading stops
					// here.
					resp = request.EndGetResponse(ar);
				} catch ( WebException e ) {
					Console.WriteLine(e.StackTrace);
					// An error status such as 404 comes with a response that holds the connection.
					if ( e.Response != null ) {
						e.Response.Close();
					}
					return;
				}

				// Without a charset the match fails and Groups[1].Value is empty, so UTF-8 is
				// used; an unknown name throws ArgumentException, which is ignored and also falls
				// back to UTF-8.
				string strEncode = CHARSET.Match(resp.ContentType).Groups[1].Value;
				if ( strEncode != null && strEncode.Length > 0 ) {
					try {
						encoding = Encoding.GetEncoding(strEncode);
					} catch(ArgumentException) {
					}
				}
				if ( encoding == null ) {
					encoding = Encoding.UTF8; // default
				}


				try {
					respStream = resp.GetResponseStream();
					// Starts the read chain; ReadCallBack and GotData keep it going until the
					// stream ends.
					respStream.BeginRead(buffer, 0, buffer.Length,
						new AsyncCallback(ReadCallBack), this);
				} catch ( WebException e ) {
					Console.WriteLine(e.StackTrace);
					resp.Close();
					return;
				}
			}

			/// <summary>
			/// “Ç‚İ‚İƒR[ƒ‹ƒoƒbƒN
			/// </summary>
			private static void ReadCallBack(IAsyncResult ar)
			{
				AsyncBuffer ab = (AsyncBuffer)ar.AsyncState;
				ab.GotData(ar);
			}

			/// <summary>
			/// “Ç‚İ‚ñ‚¾ƒIƒuƒWƒFƒNƒg‚ª‚­‚é
			/// </summary>
			private void GotData(IAsyncResult ar)
			{
				int bytes;
				try {
					// EndRead returns the bytes received, and 0 marks the end of the body.
					bytes = respStream.EndRead(ar);
				} catch ( Exception e ) when ( e is WebException || e is IOException ) {
					Console.WriteLine(e.StackTrace);
					respStream.Close();
					return;
				}

				if ( bytes > 0 ) {
					// Each chunk is appended and the next read is issued, so the chain repeats
					// until a read returns 0.
					memBuff.Write(buffer, 0, bytes);
					respStream.BeginRead(buffer, 0, buffer.Length,
						new AsyncCallback(ReadCallBack), this);
				} else {
					respStream.Close();
					respStream = null;

					memBuff.Flush();
					// Rewinds to the start before decoding; the StreamReader's detect flag lets a
					// byte order mark override the header encoding.
					memBuff.Position = 0;
					using ( StreamReader sr = new StreamReader(memBuff, encoding,
						true) ) {
						// CreateLinks runs on the read callback's thread, not the window's, which
						// is why reverse links are locked.
						owner.CreateLinks(sr.ReadToEnd());
					}
					memBuff.Close();
					memBuff = null;
				}
			}
		}
	}
}
