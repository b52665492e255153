/*
 * Edits one XML config file in place, using an XPath in which the prefix asm1 stands for the
 * namespace URI given as the third argument. The tool either sets or removes attributes on the
 * element that XPath selects, or adds, refreshes or removes dependentAssembly entries under it for
 * assembly files. Main sorts the remaining arguments into name=value pairs and file paths, and the
 * pairs win: file paths are ignored whenever at least one pair is given. For each file that
 * exists, GetAssemblyInfo reads its name, culture, token and version into a Nodes object, which
 * AddNode writes out as assemblyIdentity and bindingRedirect children; for a file that stays
 * missing, RemoveNode deletes the entry matching its base name. Each edit loads and saves the file
 * separately, and an exception is printed and reported as exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;
namespace UpdateConfigFile
{
    class Program
    {
        /// <summary>
        /// args[0] is the config path, args[1] the XPath and args[2] the namespace URI; fewer than
        /// three arguments throw IndexOutOfRangeException, which the catch below turns into exit
        /// code 1.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                string configFilePath = args[0];
                string xpath = args[1];
                string NewNameSpace = args[2];
                Dictionary<string, string> attributeNames = new Dictionary<string, string>();
                List<string> filePaths = new List<string>();
                for (int i = 3; i <= args.Length - 1; i++)
                {
                    // Only an argument with exactly one '=' counts as a pair: "version=2" gives
                    // key version and value 2, while "a=b=c" splits into three parts and is
                    // treated as a file path. A later pair with the same key overwrites an earlier
                    // one, and an empty value such as "x=" asks UpdateAttribute to remove x.
                    string[] pair = args[i].Split('=');
                    if (pair.Length == 2)
                    {
                        attributeNames[pair[0]] = pair[1];
                    }
                    else
                    {
                        filePaths.Add(args[i]);
                    }
                }

                // If there is even one pair, only the attribute edit runs and all file-path
                // arguments are skipped.
                if (attributeNames.Count > 0)
                {
                    UpdateAttribute(configFilePath, xpath, NewNameSpace, attributeNames);
                    return;
                }
                else if (filePaths.Count > 0)
                {
                    foreach (string filePath in filePaths)
                    {
                        // The resolved _filePath is used for the existence check and for loading,
                        // while the raw filePath is kept for deriving the entry name on removal.
                        string _filePath = filePath;
                        // A path that is not rooted, or rooted only by a slash with no drive
                        // or share (such as "\lib\a.dll"), is resolved against the tool's own
                        // base directory, both to check that it exists and to load it.
                        if (!Path.IsPathRooted(filePath) || string.IsNullOrEmpty(Path.GetPathRoot(filePath).Trim(new char[] { '\\', '/' })))
                        {
                            _filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filePath);
                        }
                        // A missing file gets one five-second wait and a second check; if it is
                        // still absent, its entry is removed.
                        if (!File.Exists(_filePath))
                        {
                            Thread.Sleep(5000);
                        }
                        if (File.Exists(_filePath))
                        {
                            Nodes node = GetAssemblyInfo(_filePath);
                            AddNode(configFilePath, xpath, NewNameSpace, node);
                        }
                        else
                        {
                            // The entry name is the raw argument with its directory and last
                            // extension stripped, e.g. "plugins/Foo.Bar.dll" gives "Foo.Bar"; a
                            // name with no dot makes Substring throw, which ends the whole loop
                            // through the catch below.
                            string tempPath = filePath.Substring(filePath.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
                            string nodeInfo = tempPath.Substring(0, tempPath.LastIndexOf("."));
                            RemoveNode(configFilePath, xpath, NewNameSpace, nodeInfo);
                        }
                    }

                }
            }
            catch (Exception ex)
            { Console.WriteLine(ex.ToString()); Environment.ExitCode = 1; }


        }
        /// <summary>
        /// Deletes the dependentAssembly element whose assemblyIdentity child has the given name
        /// attribute, looked up as a direct child of the element the XPath selects. Only the first
        /// match is removed, and the file is saved only when a match was found.
        /// </summary>
        private static void RemoveNode(string configFilePath, string xpath, string NewNameSpace, string nodeInfo)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(configFilePath);
            XmlNamespaceManager manager = new XmlNamespaceManager(doc.NameTable);
            // Elements in a default namespace can only be matched in XPath through a prefix, so
            // every step, including the appended ones below, uses asm1.
            manager.AddNamespace("asm1", NewNameSpace);
            XmlNode node = doc.SelectSingleNode(xpath, manager);

            if (node == null)
            {
                Console.WriteLine("{0} not exist", xpath);
                Environment.ExitCode = 1;
            }
            string nodeIdentityXPath = xpath + @"/asm1:dependentAssembly" + string.Format(@"/asm1:assemblyIdentity[@name='{0}']", nodeInfo);
            XmlNode assemblyIdentityNode = doc.SelectSingleNode(nodeIdentityXPath, manager);
            if (assemblyIdentityNode != null)
            {
                node.RemoveChild(assemblyIdentityNode.ParentNode);
                doc.Save(configFilePath);
            }
            return;
        }
        /// <summary>
        /// Updates the binding entry for one assembly, or creates it. If a dependentAssembly under
        /// the selected element already has an assemblyIdentity with the same name, that entry's
        /// identity and redirect children get their attributes overwritten or added. Otherwise a
        /// new dependentAssembly with both children is appended as the last child of the selected
        /// element.
        /// </summary>
        private static void AddNode(string configFilePath, string xpath, string NewNameSpace, Nodes nodeInfo)
        {

            XmlDocument doc = new XmlDocument();
            doc.Load(configFilePath);
            XmlNamespaceManager manager = new XmlNamespaceManager(doc.NameTable);
            manager.AddNamespace("asm1", NewNameSpace);
            XmlNode node = doc.SelectSingleNode(xpath, manager);
            if (node == null)
            {
                Console.WriteLine("{0} not exist", xpath);
                Environment.ExitCode = 1;
                return;
            }
            string nodeIdentityXPath = xpath + @"/asm1:dependentAssembly" + string.Format(@"/asm1:assemblyIdentity[@name='{0}']", nodeInfo.Name);
            XmlNode assemblyIdentityNode = doc.SelectSingleNode(nodeIdentityXPath, manager);
            if (assemblyIdentityNode != null)
            {
                Dictionary<string, string> assemblyIdentity = new Dictionary<string, string>();
                assemblyIdentity["culture"] = nodeInfo.AssemblyIdentity.Culture;
                assemblyIdentity["publicKeyToken"] = nodeInfo.AssemblyIdentity.PublicKeyToken;
                Dictionary<string, string> bindingRedirect = new Dictionary<string, string>();
                bindingRedirect["oldVersion"] = nodeInfo.BindingRedirect.OldVersion;
                bindingRedirect["newVersion"] = nodeInfo.BindingRedirect.NewVersion;
                // Children are compared by qualified Name with the fixed names from Nodes, so a
                // prefixed element such as asm1:bindingRedirect does not match and stays
                // unchanged, as do any other children.
                foreach (XmlNode item in assemblyIdentityNode.ParentNode.ChildNodes)
                {
                    if (item.Name == nodeInfo.AssemblyIdentity.Name)
                    {
                        UpdateAttribute(doc, item, assemblyIdentity);
                    }
                    else if (item.Name == nodeInfo.BindingRedirect.Name)
                    {
                        UpdateAttribute(doc, item, bindingRedirect);
                    }
                }
                doc.Save(configFilePath);
                return;
            }
            else
            {
                // The new elements are created in NewNameSpace so that the asm1 lookups find them
                // on a later run.
                XmlElement dependentAssembly = doc.CreateElement("dependentAssembly", NewNameSpace);
                {
                    XmlElement assemblyIdentity = doc.CreateElement(nodeInfo.AssemblyIdentity.Name, NewNameSpace);
                    assemblyIdentity.SetAttribute("name", nodeInfo.Name);
                    assemblyIdentity.SetAttribute("publicKeyToken", nodeInfo.AssemblyIdentity.PublicKeyToken);
                    assemblyIdentity.SetAttribute("culture", nodeInfo.AssemblyIdentity.Culture);
                    dependentAssembly.AppendChild(assemblyIdentity);
                    {
                        XmlElement bindingRedirect = doc.CreateElement(nodeInfo.BindingRedirect.Name, NewNameSpace);
                        bindingRedirect.SetAttribute("oldVersion", nodeInfo.BindingRedirect.OldVersion);
                        bindingRedirect.SetAttribute("newVersion", nodeInfo.BindingRedirect.NewVersion);
                        dependentAssembly.AppendChild(bindingRedirect);
                        node.AppendChild(dependentAssembly);
                        doc.Save(configFilePath);
                    }
                }
            }

        }
        /// <summary>
        /// Overwrites or adds each attribute on an element of an already loaded document, without
        /// saving. Unlike the overload below, an empty value is written as it is rather than
        /// removing the attribute, and only overwrites are logged.
        /// </summary>
        static void UpdateAttribute(XmlDocument doc, XmlNode node, Dictionary<string, string> attributeNames)
        {
            foreach (KeyValuePair<string, string> kv in attributeNames)
            {
                var attr = node.Attributes[kv.Key];
                if (attr != null)
                {
                    attr.Value = kv.Value;
                    Console.WriteLine("{0} updated to {1}", kv.Key, kv.Value);
                }
                else
                {
                    var newAttr = doc.CreateAttribute(kv.Key);
                    newAttr.Value = kv.Value;
                    node.Attributes.Append(newAttr);
                }
            }
        }
        /// <summary>
        /// Edits the attributes of the first element the XPath selects and saves the file. A
        /// non-empty value overwrites or adds the attribute; an empty value removes it if present
        /// and is otherwise ignored. The file is saved whenever the element is found, even if
        /// nothing changed.
        /// </summary>
        static void UpdateAttribute(string configFilePath, string xpath, string NewNameSpace, Dictionary<string, string> attributeNames)
        {
            var doc = new XmlDocument();
            doc.Load(configFilePath);
            XmlNamespaceManager manager = new XmlNamespaceManager(doc.NameTable);
            manager.AddNamespace("asm1", NewNameSpace);
            var node = doc.SelectSingleNode(xpath, manager);
            if (node != null)
            {
                Console.WriteLine(node.NamespaceURI);
                foreach (KeyValuePair<string, string> kv in attributeNames)
                {
                    var attr = node.Attributes[kv.Key];
                    if (attr != null)
                    {
                        if (kv.Value == "")
                        {
                            node.Attributes.Remove(attr);
                        }
                        else
                        {
                            attr.Value = kv.Value;
                            Console.WriteLine("{0} updated to {1}", kv.Key, kv.Value);
                        }
                    }
                    else if (kv.Value != "")
                    {
                        var newAttr = doc.CreateAttribute(kv.Key);
                        newAttr.Value = kv.Value;
                        node.Attributes.Append(newAttr);
                    }
                }
                doc.Save(configFilePath);
            }
            else
            {
                Console.WriteLine("{0} element not found.", xpath);
                Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// Assembly.LoadFile loads the file into this process; its display name is then parsed by
        /// position.
        /// </summary>
        static Nodes GetAssemblyInfo(string file)
        {
            string version = "0.0.0.0";
            
            Assembly assembly = Assembly.LoadFile(file);
            var info = assembly.GetName();
            var temps = assembly.FullName.Split(',');
            string name = temps[0].TrimStart(new char[] { });
            string publicKeyToken = temps[2].TrimStart(new char[] { }).Split('=')[1];
            string culture = temps[3].TrimStart(new char[] { }).Split('=')[1];
            version = info.Version.ToString();
            string redirect = string.Format("0.0.0.0-{0}", version);
            Nodes nodes = new Nodes(name, culture, publicKeyToken, redirect, version);

            return nodes;
        }


    }
    /// <summary>
    /// Carries what AddNode writes for one assembly: the name used for the identity lookup, plus
    /// the identity and redirect attribute values. Its constructor takes publicKeyToken before
    /// culture.
    /// </summary>
    public class Nodes
    {
        private string name;
        private AssemblyIdentityNode assemblyIdentity;

        private BindingRedirectNode bindingRedirect;

        public Nodes(string name, string publicKeyToken, string culture, string oldVersion, string newVersion)
        {
            this.name = name;
            assemblyIdentity = new AssemblyIdentityNode(publicKeyToken, culture);
            bindingRedirect = new BindingRedirectNode(oldVersion, newVersion);
        }
        public string Name
        {
            get { return name; }
        }
        public BindingRedirectNode BindingRedirect
        {
            get
            {
                return bindingRedirect;
            }
        }
        public AssemblyIdentityNode AssemblyIdentity
        {
            get
            {
                return assemblyIdentity;
            }
        }
    }

    public class BindingRedirectNode
    {
        private string oldVersion;
        private string newVersion;
        public BindingRedirectNode(string oldVersion, string newVersion)
        {
            this.oldVersion = oldVersion;
            this.newVersion = newVersion;
        }
        /// <summary>
        /// This fixed element name is used both to find an existing child in AddNode and to create
        /// a new one.
        /// </summary>
        public String Name
        {
            get { return "bindingRedirect"; }
        }
        public string OldVersion
        {
            get { return oldVersion; }
        }
        public string NewVersion
        {
            get
            {
                return newVersion;
            }
        }
    }
    public class AssemblyIdentityNode
    {
        private string publicKeyToken;
        private string culture;
        public AssemblyIdentityNode(string publicKeyToken, string culture)
        {
            this.publicKeyToken = publicKeyToken;
            this.culture = culture;
        }
        /// <summary>
        /// As with BindingRedirectNode.Name, this fixed element name serves both for matching and
        /// for creating the identity child.
        /// </summary>
        public String Name
        {
            get { return "assemblyIdentity"; }
        }
        public string Culture
        {
            get
            {
                return culture;
            }
        }
        public string PublicKeyToken
        {
            get
            {
                return publicKeyToken;
            }
        }
    }
}
