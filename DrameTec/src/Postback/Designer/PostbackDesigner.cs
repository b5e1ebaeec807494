/*
 * Shows the control as a gray placeholder in the design surface instead of rendering it, and puts
 * the exception's message in that placeholder when rendering fails.
 */
using System;
using System.ComponentModel.Design;
using System.Web.UI;
using System.Web.UI.Design;

namespace DrameTec.Postback.Designer
{
	public sealed class PostbackDesigner : System.Web.UI.Design.ControlDesigner
	{
		public override string GetDesignTimeHtml( )
		{
			return CreatePlaceHolderDesignTimeHtml();
		}
		
		protected override string GetErrorDesignTimeHtml(System.Exception e)
		{
			return CreatePlaceHolderDesignTimeHtml(e.Message);
		}
		
		
	}
}
