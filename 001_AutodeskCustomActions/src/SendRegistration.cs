using System;
using System.Configuration.Install;
using System.ComponentModel;
using System.Resources;
using System.Text;
using System.Net;
using System.IO;
using System.Collections;

namespace Autodesk.CustomActions
{
	[RunInstaller(true)]
	public class SendRegistration : System.Configuration.Install.Installer
    {
		public override void Install(IDictionary savedState)
        {
            // Only a missing parameter aborts setup with a localized error; once it is present,
            // parsing and sending failures are swallowed below.
            if (Context.Parameters.ContainsKey("XmlInfoList") == false)
				throw new InstallException(Resources.GetString("ErrorInfoList"));

			string postdata = string.Empty;

			try 
            {
				string XmlInfList = Context.Parameters["XmlInfoList"];
				bool first = true;
				int startpos = 0;

				// GetXMLTagString sets startpos past the input length when no further tag is
				// found, which ends this loop.
				while (startpos < XmlInfList.Length && startpos != -1)
				{
					// Get the XMLInfo Tag String
					string starttag = "<XmlInfo ";
					string endtag = "/>";
					string valuestring = GetXMLTagString(starttag, endtag, XmlInfList, ref startpos);

					// Get the values inside the Tag
					if (valuestring == string.Empty)
						break;

					// Tag and Type are lowercased, but Info keeps its case because it is the value
					// sent.
					string tag = GetValuePair(valuestring, "Tag=").ToLower();
					string info = GetValuePair(valuestring, "Info=");
					string type = GetValuePair(valuestring, "Type=").ToLower();

					// Add Values to the post string
					if (tag != string.Empty && info != string.Empty)
					{
						if (first)
						{
							postdata = string.Format("{0}={1}", tag, Uri.EscapeDataString(info));
							first = false;
						}
						else
						{
							postdata += string.Format("&{0}={1}", tag, Uri.EscapeDataString(info));
						}
					}
				}
				
				// Send the Post String to Registration
				SendData(postdata);
			}
			catch (Exception)
			{
				// If anything fails, just don't report
			}

			// Runs whether or not the send worked, so registration never blocks installation.
			base.Install (savedState);
		}

		/// <summary>
		/// Post the data to the webserver
		/// </summary>
		/// <param name="postData">The form data to post</param>
		private void SendData(string postData)
		{
			string url = "http://www.product-registration.example/cgi-bin/newform_proc.pl/dmserver_reg";

			// Create the web request
			WebRequest webrequest = WebRequest.Create(url);

			if ( webrequest == null )
				return;

			// Post Data
			postData = postData.Replace(" ", "%20");
			byte [] postbytes = Encoding.UTF8.GetBytes(postData);
	
			webrequest.Method = "POST";
			webrequest.ContentType = "application/x-www-form-urlencoded";
			webrequest.ContentLength = postbytes.Length;
			Stream postStream = webrequest.GetRequestStream();
			postStream.Write(postbytes, 0, postbytes.Length);
			postStream.Flush();
			postStream.Close();

			// Get Response. This causes the POST to Execute
			webrequest.GetResponse().Close();
		}

		/// <summary>
		/// Get the XMLTag Strings Betwen The Starting Tag And The End Tag
		/// </summary>
		/// <param name="starttag">the starting tag. we skip the brackets cus of the &lt;XMLInfo ... format</param>
		private string GetXMLTagString(string starttag, string endtag, string xmlstring, ref int count)
		{		
			string value = string.Empty;

			if (xmlstring != string.Empty)
			{
				// Find the starting tag
				int startpos = xmlstring.IndexOf(starttag, count);
				
				// Find the ending tag
				int endpos = (startpos > -1) ? xmlstring.IndexOf(endtag, startpos) : -1;
				
				// Increment the count by the endpos so we can continue searching after this tag on the next call
				count = endpos + endtag.Length;

				// Get the value
				if (startpos > -1 && endpos > -1)
					value = xmlstring.Substring(startpos + starttag.Length, endpos - starttag.Length - startpos);
				else 
					count = xmlstring.Length;
			}

			return value;
		}

		/// <summary>
		/// get the values between the quotes
		/// </summary>
		private string GetValuePair(string inStr, string tag)
		{
			string value = string.Empty;

			if (inStr != string.Empty)
			{
				int startpos = inStr.IndexOf(tag);
				int firstquote = (startpos > -1) ? inStr.IndexOf("=", startpos) : -1;
				// Searching from two past the equals sign skips the opening quote in `="value"`.
				int secondquote = (firstquote > -1) ? inStr.IndexOf("\"", firstquote + 2) : -1;

				if (secondquote > -1 && firstquote > -1)
					value = inStr.Substring(firstquote + 1, secondquote - firstquote - 1);

				// Strips stray quotes left when the value was not quoted.
				value = value.Replace("\"", "");
			}

			return value;
		}
	}
}
