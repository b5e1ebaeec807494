/*
 * Serves the site's pages in-process for tests: the first use of Site builds a throwaway site
 * directory, and CreateApplicationHost loads a PageHost into a new application domain rooted
 * there, handing back a proxy to it. Each Request call then runs in that domain, feeding one
 * PageRequest to HttpRuntime and waiting until the runtime signals the end of the request.
 * PageRequest turns a non-null body into a UTF-8 POST carrying the OBPostReq header, and records
 * the status code and content type the runtime sends back while the body is written to a
 * StringWriter.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace BackEnd.Tests
{
	// Runs the pages of a test site in ASP.NET's own runtime, inside the site's application domain
	public class PageHost : MarshalByRefObject
	{
		/// <summary>
		/// A fresh GUID per run keeps the directory unused, so the File.Copy calls below never meet
		/// an existing file.
		/// </summary>
		public static readonly string SiteDir = Path.Combine(Path.GetTempPath(), "backend-site-" + Guid.NewGuid().ToString("N"));
		private static PageHost host;

		public static PageHost Site
		{
			get
			{
				// The lock makes test classes running at the same time share one site instead of
				// building two.
				lock (SiteDir)
				{
					if (host == null)
					{
						string bin = Path.Combine(SiteDir, "bin");
						Directory.CreateDirectory(bin);
						foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
							File.Copy(dll, Path.Combine(bin, Path.GetFileName(dll)));
						File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Default.aspx"), Path.Combine(SiteDir, "Default.aspx"));
						File.WriteAllText(Path.Combine(SiteDir, "Target.aspx"),
							"<%@ Page Language=\"C#\" %>\n<%@ Register TagPrefix=\"ob\" Namespace=\"DrameTec.Postback4\" Assembly=\"DrameTec.Postback4\" %>\n" +
							"<html><body><ob:Postback4 runat=\"server\" ServerFileName=\"Other.aspx\" /></body></html>\n");
						File.WriteAllText(Path.Combine(SiteDir, "Void.aspx"),
							"<%@ Page Language=\"C#\" Inherits=\"DrameTec.Postback4.OboutPage\" %>\n<script runat=\"server\">public void Nothing() { }</script>\n<html><body></body></html>\n");
						host = (PageHost)ApplicationHost.CreateApplicationHost(typeof(PageHost), "/", SiteDir);
					}
					return host;
				}
			}
		}

		// Returns the status, content type and body of the response; a body makes it an ob_post request
		public string[] Request(string page, string body)
		{
			StringWriter output = new StringWriter();
			PageRequest request = new PageRequest(page, body, output);
			HttpRuntime.ProcessRequest(request);
			// ProcessRequest can return before the page finishes, so this waits for EndOfRequest
			// to set the event.
			request.Done.WaitOne();
			return new string[] { request.Status.ToString(), request.ContentType, output.ToString() };
		}

		/// <summary>
		/// A null lease keeps the cross-domain proxy alive for the whole test run rather than
		/// letting it expire between tests.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	class PageRequest : SimpleWorkerRequest
	{
		private byte[] body;
		public int Status;
		public string ContentType;
		public ManualResetEvent Done = new ManualResetEvent(false);

		public PageRequest(string page, string body, TextWriter output) : base(page, "", output)
		{
			this.body = body == null ? null : Encoding.UTF8.GetBytes(body);
		}

		public override string GetHttpVerbName()
		{
			return body == null ? "GET" : "POST";
		}

		public override string GetKnownRequestHeader(int index)
		{
			if (body != null && index == HeaderContentType)
				return "text/plain;charset=UTF-8";
			// The length counts UTF-8 bytes, not characters: a body of "é" sends 2.
			if (body != null && index == HeaderContentLength)
				return body.Length.ToString();
			return base.GetKnownRequestHeader(index);
		}

		public override string GetUnknownRequestHeader(string name)
		{
			return body != null && name == "OBPostReq" ? "true" : null;
		}

		public override string[][] GetUnknownRequestHeaders()
		{
			return body == null ? null : new string[][] { new string[] { "OBPostReq", "true" } };
		}

		public override byte[] GetPreloadedEntityBody()
		{
			return body;
		}

		public override bool IsEntireEntityBodyIsPreloaded()
		{
			return true;
		}

		public override void SendStatus(int statusCode, string statusDescription)
		{
			Status = statusCode;
		}

		public override void SendKnownResponseHeader(int index, string value)
		{
			if (index == HeaderContentType)
				ContentType = value;
		}

		public override void EndOfRequest()
		{
			Done.Set();
		}
	}
}
