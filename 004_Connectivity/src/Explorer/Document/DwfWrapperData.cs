/*
 * Holds a file name and a continue flag that a save service returns before a save starts; both are
 * WCF data members.
 */
using System.Runtime.Serialization;

namespace Connectivity.Explorer.Document
{
	[DataContract]
	public class DwfWrapperData 
	{
		private string  m_fileName;
		[DataMember]
		public string FileName
		{
			get { return m_fileName; }
			set { m_fileName = value; }
		}

		private bool    m_continue;
		[DataMember]
		public bool Continue
		{
			get { return m_continue; }
			set { m_continue = value; }
		}
	}
}
