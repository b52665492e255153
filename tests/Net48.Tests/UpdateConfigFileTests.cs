/*
 * Runs the config-editing tool's Main in-process on temporary config files, then reloads each file
 * from disk to check what the tool saved. The arguments are the file, an XPath to a node, a
 * namespace, and then either name=value attribute edits or an assembly path for a binding
 * redirect. The Console collection keeps these tests from running in parallel with others in it,
 * because Main and the working-directory change affect the whole process.
 */
using System.IO;
using System.Reflection;
using System.Xml;
using Xunit;

namespace Net48.Tests
{
    [Collection("Console")]
    public class UpdateConfigFileTests
    {
        const string AsmNs = "urn:schemas-microsoft-com:asm.v1";
        /// <summary>
        /// The asm1 prefix has meaning only where it is bound to AsmNs, which is why the tests pass
        /// AsmNs as the namespace argument.
        /// </summary>
        const string Binding = "/configuration/runtime/asm1:assemblyBinding";

        static string NewConfig()
        {
            string path = Path.GetTempFileName();
            // The starting file holds one add element with value and mode attributes, and an empty
            // assemblyBinding in the binding namespace.
            File.WriteAllText(path, "<configuration><appSettings><add key=\"Server\" value=\"old\" mode=\"x\" /></appSettings>"
                + "<runtime><assemblyBinding xmlns=\"" + AsmNs + "\" /></runtime></configuration>");
            return path;
        }

        static XmlDocument Run(params string[] args)
        {
            // Main is non-public and static; args is wrapped in an object array so Invoke passes
            // it as one string-array argument and does not spread it.
            typeof(UpdateConfigFile.Nodes).Assembly.GetType("UpdateConfigFile.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            XmlDocument doc = new XmlDocument();
            doc.Load(args[0]);
            return doc;
        }

        [Fact]
        public void Attribute_arguments_set_add_and_remove_attributes_on_the_node()
        {
            // value=new replaces a value, mode= removes an existing attribute, extra=1 adds one,
            // and unset= on an absent attribute adds nothing.
            XmlDocument doc = Run(NewConfig(), "/configuration/appSettings/add[@key='Server']", "", "value=new", "mode=", "extra=1", "unset=");

            // Kept attributes stay in their places, and the new one is appended after them.
            Assert.Equal("<add key=\"Server\" value=\"new\" extra=\"1\" />", doc.SelectSingleNode("//add").OuterXml);
        }

        [Fact]
        public void Assembly_paths_add_refresh_and_remove_the_binding_redirect()
        {
            string config = NewConfig();
            Assembly assembly = typeof(Autodesk.CustomActions.Resources).Assembly;
            string name = assembly.GetName().Name;
            XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("asm1", AsmNs);
            // This selects the bindingRedirect under the dependentAssembly whose identity name
            // matches the assembly.
            string redirect = "//asm1:dependentAssembly[asm1:assemblyIdentity/@name='" + name + "']/asm1:bindingRedirect";

            XmlDocument doc = Run(config, Binding, AsmNs, assembly.Location);
            XmlElement added = (XmlElement)doc.SelectSingleNode(redirect, ns);
            Assert.Equal("0.0.0.0-" + assembly.GetName().Version, added.GetAttribute("oldVersion"));
            // The dependentAssembly's first child must be its assemblyIdentity, with culture
            // neutral.
            Assert.Equal("neutral", ((XmlElement)added.ParentNode.FirstChild).GetAttribute("culture"));

            // A stale newVersion is saved, so the next run must refresh the existing redirect
            // rather than add a second one.
            added.SetAttribute("newVersion", "0.0.0.9");
            doc.Save(config);
            doc = Run(config, Binding, AsmNs, assembly.Location);
            Assert.Equal(1, doc.SelectNodes(redirect, ns).Count);
            Assert.Equal(assembly.GetName().Version.ToString(), ((XmlElement)doc.SelectSingleNode(redirect, ns)).GetAttribute("newVersion"));

            // No file exists at this path, and the tool is expected to remove the redirect.
            doc = Run(config, Binding, AsmNs, @"gone\" + name + ".dll");
            Assert.Null(doc.SelectSingleNode(redirect, ns));

            // A relative path is the tool's own folder's, whatever the working directory.
            string workingDirectory = Directory.GetCurrentDirectory();
            // The assembly file is not in the temp folder, so the redirect survives only if the
            // tool resolves the bare name against its own folder.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            try
            {
                doc = Run(config, Binding, AsmNs, Path.GetFileName(assembly.Location));
            }
            finally
            {
                // The working directory is process-wide, so it is restored in finally even when
                // Main throws.
                Directory.SetCurrentDirectory(workingDirectory);
            }
            Assert.NotNull(doc.SelectSingleNode(redirect, ns));
        }
    }
}
