/*
 * A base page that runs a method of a derived page when the request is a Postback4 call. During
 * PreRender it adds the control, looks up a public method named after the posted event, and
 * converts posted values to its parameters by name. It invokes the method and writes the return
 * value as response data. Errors are sent back as a script that throws in the browser.
 */
using System;
using System.Web.UI;
using System.Reflection;

namespace DrameTec.Postback4
{
	public class OboutPage : Page
	{
		Postback4 pb1 = new Postback4();

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// Hooks the dispatch to PreRender, so it runs after the page's load and control
			// events.
			this.InitializeComponent();
			// disable caching
			Response.AddHeader("pragma", "no-cache");
			Response.AddHeader("cache-control", "private");
			Response.CacheControl = "no-cache";	
		}
			
		private void InitializeComponent()
		{
			this.PreRender += new System.EventHandler(this.LoadPostbackData);
		}

		private void LoadPostbackData(object sender, System.EventArgs e)
		{	
			// The control must be in the tree before Event is read, since reading it uses the
			// control's Page.
			if (!Controls.Contains(pb1))
			{
				Controls.Add(pb1);
			}
			try
			{
				if (pb1.Event != null && pb1.Event.Length > 0)
				{
					MethodInfo[] methods = this.GetType().GetMethods();
					
					// get the event to be invoked
					bool found = false;
					for (int i=0; i < methods.Length; i++)
					{
						// Only methods declared on a subclass of this page qualify, and the first
						// match in GetMethods order wins.
						if (methods[i].Name == pb1.Event && IsPageMethod(methods[i]))
						{
							found = true;
							System.Reflection.ParameterInfo[] parameters = methods[i].GetParameters();
							object[] args = new object[parameters.Length];
							for (int j=0; j < parameters.Length; j++) {
								// A parameter with no posted value is left null in args.
								if (pb1.Values.Contains(parameters[j].Name))
								{
									try
									{
										args[j] = Convert.ChangeType(pb1.Values[parameters[j].Name],parameters[j].ParameterType);
									}
									catch (Exception ex) {
										throw new System.InvalidCastException(ex.Message + " Parameter '" + parameters[j].Name + "' should be " + parameters[j].ParameterType.Name + ".");
									}
								}
							}
							// Invoke wraps any exception from the method in a
							// TargetInvocationException, which the handler below unwraps.
							object retVal = methods[i].Invoke(this, args);
							if (retVal != null) {
								// Void methods return null, so they write no data.
								pb1.Write(retVal.ToString());
							}
							break;
						}
					}
					// if no event was found, throw an error and display it to the client
					if (!found)
					{
						throw new System.NotImplementedException("Could not find a method named '"+ pb1.Event +"'.");
					}
				}
			}
			catch (System.NotImplementedException ex)
			{
				// A missing method is reported as a ReferenceError; every other failure, such as a
				// bad conversion, is reported as a TypeError.
				pb1.ThrowException(ExceptionType.ReferenceError, ex.GetType().Name + ": " + ScriptString(ex.Message));
			}
			catch (Exception ex)
			{
				if (ex is TargetInvocationException)
					ex = ex.InnerException;
				pb1.ThrowException(ExceptionType.TypeError, ex.GetType().Name + ": " + ScriptString(ex.Message));
			}
		}
		
		// the text of a double-quoted JavaScript string
		private static string ScriptString(string text)
		{
			// Backslashes are escaped first so that the escapes added after them are not doubled:
			// a"b\ becomes a\"b\\.
			return text.Replace("\\","\\\\").Replace("\"","\\\"").Replace("\r","\\r").Replace("\n","\\n");
		}

		private static bool IsPageMethod(MethodInfo method)
		{
			Type declaringType = method.DeclaringType;
			// Excludes the methods of OboutPage, Page and Object, so only code in a derived page
			// can be called.
			return declaringType != null
				&& declaringType != typeof(OboutPage)
				&& typeof(OboutPage).IsAssignableFrom(declaringType);
		}

		/// <summary>
		/// Executes the given script in the browser.
		/// </summary>
		/// <param name="script">The script to execute.</param>
		public void ExecAtClient(string script)
		{
			pb1.WriteScript(script);
		}

	}
}
