/*
 * Exercises the Postback4 control end to end through PageHost: plain GETs check the rendered
 * client script, and ob_post POSTs to Default.aspx check how an event name and named parameters
 * reach a page method and how its result, or its error, comes back as the response body. A last
 * test reads the designer attribute on Postback4 through TypeDescriptor.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using DrameTec.Postback.Designer;
using DrameTec.Postback4;
using Xunit;

namespace BackEnd.Tests
{
	public class PostbackTests
	{
		/// <summary>
		/// Parameters are spliced in as raw XML, so callers write the param elements and CDATA
		/// sections themselves.
		/// </summary>
		static string[] Post(string eventName, string parameters)
		{
			return PageHost.Site.Request("Default.aspx", "<ob_post eventname=\"" + eventName + "\">" + parameters + "</ob_post>");
		}

		[Fact]
		public void GetRendersTheClientScriptAndItsPostTarget()
		{
			string page = PageHost.Site.Request("Default.aspx", null)[2];
			Assert.Contains("<button onclick=", page);
			Assert.Contains("var ob_post=new ob_post_Constructor();", page);
			Assert.Contains("ob_pbx1.open(\"POST\",s?s:\"\",fct!=null);", page);

			Assert.Contains("ob_pbx1.open(\"POST\",s?s:\"Other.aspx\",fct!=null);", PageHost.Site.Request("Target.aspx", null)[2]);
		}

		[Fact]
		public void PostInvokesThePageMethodWithParametersMatchedByName()
		{
			string[] response = Post("Sum", "<param name=\"b\"><![CDATA[40]]></param><param name=\"a\"><![CDATA[2]]></param>");
			Assert.Equal("200", response[0]);
			Assert.Equal("42", response[2]);

			// A method with no return value yields an empty body.
			Assert.Equal("", PageHost.Site.Request("Void.aspx", "<ob_post eventname=\"Nothing\"></ob_post>")[2]);
		}

		[Fact]
		public void ExecAtClientSendsScriptAndData()
		{
			string[] response = Post("Greet", "<param name=\"name\"><![CDATA[world]]></param>");
			Assert.Equal("text/xml", response[1]);
			Assert.Equal("<pbext><script><![CDATA[document.getElementById('greeting').style.color = 'green';]]></script>" +
				"<data><![CDATA[Hello, world!]]></data></pbext>", response[2]);
		}

		[Fact]
		public void ErrorsReachTheBrowserAsScript()
		{
			Assert.Contains("<script><![CDATA[throw new ReferenceError(\"NotImplementedException: Could not find a method named 'Missing'.\");]]></script>",
				Post("Missing", "")[2]);
			// The character reference is decoded to a newline in the event name, and the error
			// text escapes it and the backslash for a JavaScript string.
			Assert.Contains("throw new ReferenceError(\"NotImplementedException: Could not find a method named 'C:\\\\Temp\\nx'.\");", Post("C:\\Temp&#10;x", "")[2]);

			string badType = Post("Sum", "<param name=\"a\"><![CDATA[two]]></param><param name=\"b\"><![CDATA[40]]></param>")[2];
			Assert.Contains("throw new TypeError(\"InvalidCastException: ", badType);
			Assert.Contains(" Parameter 'a' should be Int32.\");", badType);

			string notXml = PageHost.Site.Request("Default.aspx", "Sum(2, 40)")[2];
			Assert.Contains("throw new TypeError(\"Exception: Invalid Postback request!\");", notXml);
		}

		[Fact]
		public void Postback4NamesPostbackDesignerAsItsDesigner()
		{
			DesignerAttribute designer = (DesignerAttribute)TypeDescriptor.GetAttributes(typeof(Postback4))[typeof(DesignerAttribute)];
			// The base type name may be assembly-qualified, so only its start is compared.
			Assert.StartsWith(typeof(IDesigner).FullName, designer.DesignerBaseTypeName);
			Assert.Equal(typeof(PostbackDesigner), Type.GetType(designer.DesignerTypeName));
		}
	}
}
