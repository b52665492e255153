/*
 * Describes, for XmlSerializer, a list of XmlInfo elements whose Tag, Info and Type attributes map
 * to string fields.
 */
using System;
using System.Xml.Serialization;

namespace Autodesk.CustomActions
{	
	public class XmlInfoList
	{
		/// <summary>
		/// Each array item becomes a sibling XmlInfo element with no wrapping array element.
		/// </summary>
		[XmlElementAttribute("XmlInfo")]
		public XmlInfo[] InfoList;
	}

	public class XmlInfo
	{
		[XmlAttribute("Tag")]
		public string Tag;
		[XmlAttribute("Info")]
		public string Info;
		[XmlAttribute("Type")]
		public string Type;
	}
}
