using System;
using Microsoft.Deployment.WindowsInstaller;
using System.IO;
using System.DirectoryServices;

namespace CSharpCustomActions
{
    public class CustomActions
    {
        [CustomAction]
        public static ActionResult DeleteAutodeskDMVirtualDir(Session session)
        {
            session.Log("Executing DeleteDalbeVoWebDir");
            DirectoryEntry AutodeskDMWebDir = null;

            try
            {
                // Each lookup rescans the whole data string, so
                // "VIRTUALDIRECTORY=app;IISWEBSITENAME=Site" yields "app" and then "Site".
                string VDirtoremove = GetMSIPropertyFromCustomActionData(session, "VIRTUALDIRECTORY");
                string WebSiteName = GetMSIPropertyFromCustomActionData(session, "IISWEBSITENAME");

                session.Log(string.Format("session.CustomActionData() is {0}", session.CustomActionData.ToString()));
                session.Log(string.Format("Extracted Property VIRTUALDIRECTORY value is {0}", VDirtoremove));
                session.Log(string.Format("Extracted Property IISWEBSITENAME value is {0}", WebSiteName));

                // A missing or empty directory name means there is nothing to remove, so the
                // action ends as a success without touching IIS.
                if (string.IsNullOrEmpty(VDirtoremove))
                {
                    return ActionResult.Success;
                }

                // The "ROOT" section in the DirectoryEntry adress is CaSEsenSiTive!
                AutodeskDMWebDir =
              new DirectoryEntry(string.Format("IIS://LocalHost/W3SVC/{0}/ROOT/{1}",GetIISWebSiteID(WebSiteName, session), VDirtoremove));

                // Test if the vdir exists and has any properties, otherwise do nothing 
                if (AutodeskDMWebDir != null &&
                AutodeskDMWebDir.NativeObject != null &&
                AutodeskDMWebDir.Properties.Count > 0)
                {
                    session.Log("Virtual Directory found, attempting to delete");
                    // DeleteTree removes the directory entry together with all of its child
                    // entries.
                    AutodeskDMWebDir.DeleteTree();
                    session.Log("Virtual Directory deleted");
                }
            }
            catch (Exception ex)
            {
                // If the path does not exist, the bind or property access throws, the error is
                // logged here, and control still reaches the Success return.
                session.Log("Exception occured: " + ex.Message.ToString());
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Scans the children of the W3SVC node for the site whose ServerComment matches
        /// IISWEBSITENAME and removes that site.
        /// </summary>
        [CustomAction]
        public static ActionResult DeleteATCWebSite(Session session)
        {
            session.Log("Executing DeleteATCWebSite");
            DirectoryEntry iisRoot = null;

            try
            {
                string WebSiteName = GetMSIPropertyFromCustomActionData(session, "IISWEBSITENAME");
                session.Log(string.Format("session.CustomActionData() is {0}", session.CustomActionData.ToString()));
                session.Log(string.Format("Extracted Property IISWEBSITENAME value is {0}", WebSiteName));

                iisRoot = new DirectoryEntry("IIS://Localhost/W3SVC");

                // The search runs only when the bound root reports a schema class ending in
                // "Service", which means it is the web service node rather than a single site.
                if (iisRoot.SchemaClassName.ToString().EndsWith("Service"))
                {
                    DirectoryEntries sites = iisRoot.Children;
                    session.Log("DeleteSite(): Searching for site");

                    // A site matches only when ServerComment is non-empty, its Value is of the
                    // same type as the name (a string), and its first entry equals the name
                    // exactly, with case counting.
                    foreach (DirectoryEntry site in sites)
                    {
                        // "ServerComment" contains the name of the site
                        if (
                          site.Properties["ServerComment"].Count > 0 &&
                          site.Properties["ServerComment"].Value.GetType().ToString() == WebSiteName.GetType().ToString() &&
                          site.Properties["ServerComment"][0].ToString() == WebSiteName
                          )
                        {
                            session.Log("DeleteSite(): Found site");
                            // Removing the site from the children and then calling CommitChanges
                            // saves the deletion. The break stops at the first match, so only one
                            // site is removed.
                            iisRoot.Children.Remove(site);
                            iisRoot.CommitChanges();
                            iisRoot.Close();
                            session.Log("DeleteSite(): Delete site success");
                            break;
                        }
                        // Entries that do not match are disposed one by one as the loop goes on.
                        site.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                session.Log("Failed in DeleteSite with the following exception:");
                session.Log(ex.Message);
            }
            finally
            {
                // The root is disposed here on every path, whether or not a match closed it
                // earlier.
                if (iisRoot != null)
                    iisRoot.Dispose();
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Returns the child entry Name, which is the site's ID under W3SVC. An empty name falls
        /// back to "Default Web Site". It returns null when no site matches, when the root is not
        /// the service node, or when an exception is thrown.
        /// </summary>
        private static string GetIISWebSiteID(string WebSiteName, Session session)
        {
            session.Log("Function GetIISWebSiteByName started");

            if (String.IsNullOrEmpty(WebSiteName))
            {
                WebSiteName = "Default Web Site";
            }

            DirectoryEntry entry = null;
            try
            {
                entry = new DirectoryEntry("IIS://LocalHost/W3SVC");
                string SchemaClassName = entry.SchemaClassName.ToString();
                session.Log(string.Format("DE.SchemaClassName is: {0}", SchemaClassName));
                if (SchemaClassName.EndsWith("Service"))
                {
                    foreach (DirectoryEntry e in entry.Children)
                    {
                        // "ServerComment" contains the name of the site
                        if (
                          e.Properties["ServerComment"].Count > 0 &&
                          e.Properties["ServerComment"][0].ToString() == WebSiteName
                          )
                        {
                            // The finally block still runs after this return, disposing the root
                            // entry.
                            return e.Name;
                        }
                        e.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                session.Log(string.Format("Exception occured while executing function GetIISWebSiteByName: {0}", ex.Message.ToString()));
                return null;
            }
            finally
            {
                if (entry != null)
                    entry.Dispose();
            }

            return null;

        }

        /// <summary>
        /// Splits CustomActionData on ';' and returns the text after the first '=' in the first
        /// segment that contains PropertyName. For example, "IISWEBSITENAME=My
        /// Site;VIRTUALDIRECTORY=app" with VIRTUALDIRECTORY gives "app". It returns null when the
        /// data is null or no segment matches.
        /// </summary>
        private static string GetMSIPropertyFromCustomActionData(Session session, string PropertyName)
        {
            session.Log("Executing function GetMSIPropertyFromCustomActionData");
            try
            {
                if (session.CustomActionData == null)
                {
                    return null;
                }

                string[] CustomActionData = session.CustomActionData.ToString().Split(';');

                foreach (string s in CustomActionData)
                {
                    // Matching uses containment, not key equality, so the first segment in order
                    // whose key or value includes the name wins.
                    if (s.Contains(PropertyName))
                    {
                        // For a segment with no '=', IndexOf gives -1, so this becomes
                        // Substring(0, Length) and the whole segment is returned.
                        return s.Substring(s.IndexOf("=") + 1, s.Length - s.IndexOf("=") - 1);
                    }
                }
            }
            catch (Exception ex)
            {
                session.Log(string.Format("Exception occured while executing function GetMSIPropertyFromCustomActionData: {0}", ex.Message.ToString()));
                return null;
            }

            return null;
        }
    }
}
