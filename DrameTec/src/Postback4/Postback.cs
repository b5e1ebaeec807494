using System;
using System.ComponentModel;
using System.Web.UI;
using System.Text;
using System.Web;
using System.Collections.Specialized;


namespace DrameTec.Postback4
{
	/// <summary>
	/// A server control used to allow the client-side javascript to invoke methods in a code-behind file.
	/// The javascript code send data in HTTP POST packages formatted in XML and containing the interested
	/// method and all parameters within HTTP attributes. The data is send by the ob_post javascript object.
	/// The response is a series of javascript messages send to the client and executed with an eval function.
	/// </summary>
	/// <example>
	/// <code lang="CS" title="Postack implementation">
	/// using DrameTec.Postback4;
	/// 
	/// public class Postback4Example : OboutPage
	/// {
	///		public string GetServerData(string sparam)
	///		{
	///			//> establishing HttpWebRequest
	///			HttpWebRequest objHTTPWREQ;
	///			StreamReader objStrmRdr;
	///			string response;
	///			objHTTPWREQ = (HttpWebRequest)WebRequest.Create(HttpContext.Current.Server.MapPath("server_data.txt"));
	///			objHTTPWREQ.Method = "GET"; 
	///			objHTTPWREQ.ContentType = "application/x-www-form-urlencoded";
	///			objStrmRdr = new StreamReader(objHTTPWREQ.GetResponse().GetResponseStream());
	///			response = objStrmRdr.ReadToEnd();
	///			objHTTPWREQ.GetResponse().Close();
	///			objStrmRdr.Close();
	///			return response;
	///		}
	///	}
	/// </code>
	/// <code lang="HTML" title="Inline HTML">
	/// <script>
	///		function ob_postAJAX_PerformRequest(url){
	///			if (ob_post.post(null,"GetServerData",function (s) { document.getElementById("data").innerHTML = s; }))
	///				ob_post.post(null,"GetServerData","svalue=" + document.getElementById("txtinput").value);
	///		}
	/// </script>
	/// <INPUT type=hidden name=txtinput value="value from server">
	/// <button onclick="ob_postAJAX_PerformRequest();return false;">GetServerData</button>
	/// <div id="data" style="HEIGHT: 50px"></div>
	/// </code>
	/// </example>
	public enum ExceptionType
	{
		/// <summary>
		/// Generates an Exception of "RangeError" type in the browser if an error is encountered
		/// </summary>
		RangeError = 0,
		/// <summary>
		/// Generates an Exception of "ReferenceError" type in the browser if an error is encountered
		/// </summary>
		ReferenceError = 1,
		/// <summary>
		/// Generates an Exception of "SyntaxError" type in the browser if an error is encountered
		/// </summary>
		SyntaxError = 2,
		/// <summary>
		/// Generates an Exception of "TypeError" type in the browser if an error is encountered
		/// </summary>
		TypeError = 3
	}

	[DefaultProperty("ServerFileName")]
	[Designer(typeof(DrameTec.Postback.Designer.PostbackDesigner))]
	public class Postback4 : System.Web.UI.Control
	{
		private string _event;
		private ListDictionary _values;
		private bool _requestParsed;
		private bool _responseWritten;
		private StringBuilder _responseScript;
		private StringBuilder _responseData;

		[Category("Behavior")]
		[Description("Name of the file which serves the Postback requests.")]
		[DefaultValue("")]
		public string ServerFileName
		{
			get 
			{
				string s = (string)ViewState["ServerFileName"];
				return ((s == null) ? string.Empty : s);
			}
			set 
			{
				ViewState["ServerFileName"] = value;
			}
		}

		/// <summary>
		/// Writes the given string in the response script that will be send to the client.
		/// </summary>
		/// <param name="str">The string value to be written in the response script.</param>
		public void WriteScript(object str)
		{
			if (_responseScript != null) 
			{
				_responseScript.Append(str.ToString());
			} 
			else 
			{
				_responseScript = new StringBuilder(str.ToString());
			}
		}

		/// <summary>
		/// Ends the communication, sends the response to the browser and generates an Exception on the server.
		/// </summary>
		/// <param name="ex">The type of Exception.</param>
		/// <param name="message">The message that you want to show in the Exception.</param>
		public void ThrowException(ExceptionType ex, string message)
		{
			string throwStr = "throw new " + ex.ToString() + "(\"" + message + "\");";
			if (_responseScript != null) 
			{
				_responseScript.Remove(0,_responseScript.Length);
				_responseScript.Append(throwStr);
			} 
			else 
			{
				_responseScript = new StringBuilder(throwStr);
			}
			// finish the response
			EndResponse();
		}

		/// <summary>
		/// Writes the given string to the response buffer.
		/// </summary>
		/// <param name="str">The string value to be written.</param>
		public void Write(object str)
		{
			if (_responseData != null) 
			{
				_responseData.Append(str.ToString());
			} 
			else 
			{
				_responseData = new StringBuilder(str.ToString());
			}
		}

		/// <summary>
		/// Ends the communication and writes the response to the browser.
		/// </summary>
		public void EndResponse()
		{
			if ((_responseData == null) && (this._responseScript == null))
				_responseData = new StringBuilder();
			Page.Response.Clear();
			// Response (Client) is waiting a valid XML request. The data that will be received is either:
			// 1. A javascript methods (between the script tag) that will get executed on the client
			// 2. Or a simple string
			// These will be sent together and we have to put both elements under one root
			if (this._responseScript != null)
			{
				// Client waits this type of data
				Page.Response.ContentType = "text/xml";
				Page.Response.Write("<pbext>");
				Page.Response.Write("<script>");
				Page.Response.Write("<![CDATA[");
				Page.Response.Write(this._responseScript.ToString());
				Page.Response.Write("]]>");
				Page.Response.Write("</script>");
				Page.Response.Write("<data>");
				Page.Response.Write("<![CDATA[");
				if (_responseData != null)
				{
					Page.Response.Write(_responseData.ToString());
				} 
				Page.Response.Write("]]>");
				Page.Response.Write("</data>");
				Page.Response.Write("</pbext>");
			}
			else
			{
				Page.Response.Write(_responseData.ToString());
			}
			Page.Response.End();
			_responseWritten = true;
		}
		
		private void ParseRequest()
		{
			PostbackData ppd = new PostbackData(Page.Request.InputStream);
			_requestParsed = true;
			_event = ppd.Event;
			_values = ppd.Values;
		}

		/// <summary>
		/// Gets the name of the event from the javascript sender.
		/// </summary>
		[Browsable(false)]
		[Description("The name of the Event from Postback javascript request.")]
		public string Event
		{
			get
			{
				if (!IsPostback) return null;
				if (!_requestParsed) ParseRequest();
				return _event;
			}
		}
		
		/// <summary>
		/// Gets the parameters from the javascript sender.
		/// </summary>
		[Browsable(false)]
		[Description("The Postback request's parameters.")]
		public ListDictionary Values
		{
			get
			{
				if (!IsPostback) return null;
				if (!_requestParsed) ParseRequest();
				return _values;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the posted values are from a Postback.
		/// </summary>
		public bool IsPostback
		{
			get
			{
				return ((Page.Request.Headers["OBPostReq"] != null) && (Page.Request.Headers["OBPostReq"] == "true"));
			}
		}
		
		protected override void Render(HtmlTextWriter output)
		{
			if (IsPostback) 
			{
				if (!this._responseWritten)
				{
					EndResponse();
				} 
			}
			else
			{
				// create the script that initialized the components
				System.Text.StringBuilder InitScript = new StringBuilder();
				
				InitScript.Append("\n<!--       Postback component        http://www.obout.com          -->\n\n");      

				InitScript.Append("<script type='text/javascript' language='JavaScript'>");
				
				InitScript.Append("function ob_post_Constructor(){this.xmlstring=\"\";this.objRoot=null;this.ResetParams=ob_post_ResetParams;this.AddParam=ob_post_AddParam;this.DoSend=ob_post_DoSend;this.post=ob_post_Post;this.ResetParams();}");
				
				InitScript.Append("function ob_post_InitPbx(){var ob_pbx1=null;if(window.XMLHttpRequest){try{ob_pbx1=new XMLHttpRequest();}catch(e){}}else{try{ob_pbx1=new ActiveXObject(\"Microsoft.XMLHTTP\");}catch (e){}}if(!ob_pbx1){/*@cc_on@*//*@if(@_jscript_version>=5)try{ob_pbx1=new ActiveXObject('msxml2.xmlhttp')}catch(e){try{ob_pbx1=new ActiveXObject('Microsoft.XMLHTTP')}catch(e){}}@else;ob_pbx1=false;@end;@*/}return ob_pbx1;}");
				
				InitScript.Append("function ob_post_ResetParams(){try{this.xmlstring=new ActiveXObject(\"Microsoft.XMLDOM\");}catch(e){try{this.xmlstring=document.implementation.createDocument(\"\",\"\",null);}catch(e){}}if(this.xmlstring){this.objRoot=this.xmlstring.createElement(\"ob_post\");var objPI=this.xmlstring.createProcessingInstruction(\"xml\",\"version='1.0'\");this.xmlstring.insertBefore(objPI,this.xmlstring.childNodes[0]);}}");
				
				InitScript.Append("function ob_post_AddParam(name,value){if(this.xmlstring){var elem1,elem2,atr;elem1=this.xmlstring.createElement(\"param\");atr=this.xmlstring.createAttribute(\"name\");atr.value=name;elem1.setAttributeNode(atr);this.objRoot.appendChild(elem1);elem2=this.xmlstring.createCDATASection(value);elem1.appendChild(elem2);}}");
				
				InitScript.Append("function ob_post_Post(s,ev,fct){var ob_pbx1=ob_post_InitPbx();if(ob_pbx1){ob_pbx1.open(\"POST\",s?s:\"" + this.ServerFileName + "\",fct!=null);ob_pbx1.setRequestHeader(\"OBPostReq\",\"true\");var atr=this.xmlstring.createAttribute(\"eventname\");atr.value=ev;this.objRoot.setAttributeNode(atr);if(fct!=null)ob_pbx1.onreadystatechange=function(){ob_post_ReadyState(ob_pbx1, fct)};this.DoSend(ob_pbx1);this.ResetParams();if (fct==null){try{return ob_post_ProcessResponse(ob_pbx1);}catch(e){alert(e.message);}}}}");
				
				InitScript.Append("function ob_post_ReadyState(ob_pbx1, funcToExec){if(ob_pbx1.readyState==4){if(ob_pbx1.status==200){try{funcToExec(ob_post_ProcessResponse(ob_pbx1));}catch(e){alert(e.message)}}else alert(\"When requesting the file, the server returned the following error code: \"+ob_pbx1.status+\" - \"+ob_pbx1.statusText);}}");
				
				InitScript.Append("function ob_post_DoSend(ob_pbx1){if(window.ActiveXObject)ob_pbx1.send(this.objRoot.xml);else{var serializer=new XMLSerializer();var sxml=serializer.serializeToString(this.objRoot);ob_pbx1.send(sxml);}}");		
				
				InitScript.Append("function ob_post_ProcessResponse(ob_pbx1){var response=ob_pbx1.responseText;if(ob_pbx1.responseXML!=null){var d=ob_pbx1.responseXML.documentElement;if(d!=null){if(d.nodeName!='pbext')response=ob_pbx1.responseText;else{eval(d.firstChild.firstChild.nodeValue);response=d.lastChild.firstChild.nodeValue;}}}return response;}");
				
				InitScript.Append("var ob_post=new ob_post_Constructor();");
				
				InitScript.Append("</script>");
				
				output.Write(InitScript.ToString());
			}		
		}

	}

	/// <summary>
	/// This class is used to extract information from Http Request.
	/// </summary>
	public class PostbackData
	{
		private string _event ;
		private ListDictionary _values = new ListDictionary();

		/// <summary>
		/// Asigns values to the class's members. Initializes the class
		/// </summary>
		/// <param name="inputStream">The request object given by the server.</param>
		public PostbackData(System.IO.Stream inputStream)
		{
			// Load XML data
			System.Xml.XmlDocument document = new System.Xml.XmlDocument();
			document.XmlResolver = null;
			_values.Clear();
			try
			{
				// Load information from the request
				document.Load(inputStream);
				System.Xml.XmlNodeList childNodes; 
				childNodes = document.GetElementsByTagName("ob_post");
				
				// Get the name of the called Event (Server method)
				if (childNodes.Item(0).Attributes.Item(0).Name == "eventname")
				{
					_event = childNodes.Item(0).Attributes.Item(0).Value;
				}
				else
				{
					// Request is invalid
					throw new Exception("Invalid Postback request! No event name found.");
				}
				
				childNodes = document.GetElementsByTagName("param");
				
				// Populate the parameters collection
				for (int i = 0 ;i < childNodes.Count ;i++ )
				{
					if (childNodes.Item(i).HasChildNodes)
					{
						_values.Add(childNodes.Item(i).Attributes.Item(0).Value, childNodes.Item(i).ChildNodes[0].InnerText);
					}
				}
			}
			catch (Exception e)
			{
				throw new Exception("Invalid Postback request!", e);
			}
		}
		
		/// <summary>
		/// Gets the name of the event
		/// </summary>
		public string Event
		{
			get
			{
				return _event;
			}
		}
		
		/// <summary>
		/// Gets the values posted by the client (in a key-value collection)
		/// </summary>
		public ListDictionary Values
		{
			get
			{
				return _values;
			}
		}
	}

}
