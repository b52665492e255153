using System.Resources;
using System.Reflection;

namespace Autodesk.CustomActions
{
	/// <summary>
	/// Wrapper class for our internationalized strings
	/// </summary>
	public class Resources
	{
		/// <summary>
		/// wrapper for the resource manager which implements fallback to english
		/// </summary>
		/// <param name="resourcename">The name of the resource in the string table</param>
		/// <returns>The string from the string table in the current culture or the english string if not found</returns>
		public static string GetString(string resourcename)
		{
			// Returns null when no entry is found in the current culture or its fallbacks.
			return m_resourceman.GetString(resourcename);
	
		}
		/// <summary>
		/// Resources are looked up under the name Registration.Resource in this assembly, so the
		/// embedded file must keep that name.
		/// </summary>
		private static ResourceManager m_resourceman = new ResourceManager("Registration.Resource", Assembly.GetExecutingAssembly());
	}
}
