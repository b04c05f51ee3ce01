/*
 * Builds a typed holder for seven string settings (cookies, projection, svc, url, title, guid,
 * useragent) by reading the same-named members from an arbitrary object passed to the constructor;
 * afterwards each value can be read or replaced through its property.
 */
using Microsoft.CSharp.RuntimeBinder;

namespace IFSAurenaAgent
{
    public class AgentContext
    {
		private string _cookies;
		private string _projection;
		private string _svc;
		private string _url;
		private string _title;
		private string _guid;
		private string _useragent;

		public AgentContext(object context)
		{
			// Members are bound at run time, so a context lacking any of these members, or a null
			// context, throws RuntimeBinderException; a member whose value cannot convert to
			// string fails the same way.
			dynamic _context = context;
			cookies = _context.cookies;
			projection = _context.projection;
			svc = _context.svc;
			url = _context.url;
			title = _context.title;
			guid = _context.guid;
			useragent = _context.useragent;
		}

		public string cookies
		{
			get { return _cookies; }
			set { _cookies = value; }
		}

		public string projection
		{
			get { return _projection; }
			set { _projection = value; }
		}

		public string svc
		{
			get { return _svc; }
			set { _svc = value; }
		}

		public string url
		{
			get { return _url; }
			set { _url = value; }
		}

		public string title
		{
			get { return _title; }
			set { _title = value; }
		}

		public string guid
		{
			get { return _guid; }
			set { _guid = value; }
		}

		public string useragent
		{
			get { return _useragent; }
			set { _useragent = value; }
		}
	}
}
