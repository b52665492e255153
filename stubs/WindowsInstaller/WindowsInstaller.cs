// Stand-in for the Windows Installer engine, which can't run here: the custom-action types that
// the installer parts call, and a Main that does the engine's part of running one custom action.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Session
    {
        public Session(string customActionData)
        {
            CustomActionData = customActionData;
        }

        /// <summary>The deferred action's data as the engine passes it: KEY=value;KEY=value.</summary>
        public string CustomActionData { get; private set; }

        public void Log(string msg)
        {
            Console.WriteLine("Session log: " + msg);
        }
    }

    public static class Engine
    {
        /// <summary>
        /// action ASSEMBLY CLASS.METHOD CUSTOMACTIONDATA  runs one [CustomAction] method;
        /// install ASSEMBLY [/name=value ...]          runs the Install of each installer class.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2 || (args[0] != "action" && args[0] != "install"))
            {
                Console.Error.WriteLine("usage: action ASSEMBLY CLASS.METHOD [CUSTOMACTIONDATA] | install ASSEMBLY [/name=value ...]");
                return 2;
            }
            Assembly assembly = Assembly.LoadFrom(args[1]);
            try
            {
                if (args[0] == "action")
                {
                    int dot = args[2].LastIndexOf('.');
                    MethodInfo method = assembly.GetType(args[2].Substring(0, dot), true)
                        .GetMethod(args[2].Substring(dot + 1), BindingFlags.Public | BindingFlags.Static);
                    if (method == null || method.GetCustomAttribute<CustomActionAttribute>() == null)
                        throw new InvalidOperationException(args[2] + " is not a custom action");
                    object result = method.Invoke(null, new object[] { new Session(args.Length > 3 ? args[3] : null) });
                    Console.WriteLine("Action result: " + result);
                    return 0;
                }
                foreach (Type type in assembly.GetTypes().Where(t => typeof(Installer).IsAssignableFrom(t)
                    && t.GetCustomAttribute<RunInstallerAttribute>() != null && t.GetCustomAttribute<RunInstallerAttribute>().RunInstaller))
                {
                    Installer installer = (Installer)Activator.CreateInstance(type);
                    // Mono's InstallContext lowercases whole arguments, so the parameters are set here.
                    installer.Context = new InstallContext();
                    foreach (string arg in args.Skip(2))
                    {
                        int eq = arg.IndexOf('=');
                        installer.Context.Parameters[arg.Substring(0, Math.Max(eq, 0)).TrimStart('/', '-')] = arg.Substring(eq + 1);
                    }
                    installer.Install(new Hashtable());
                    Console.WriteLine("Install of {0} succeeded", type.FullName);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Exception inner = ex is TargetInvocationException ? ex.InnerException : ex;
                Console.WriteLine("Failed: {0}: {1}", inner.GetType().Name, inner.Message);
                return 1;
            }
        }
    }
}
