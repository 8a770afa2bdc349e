// Stand-in for the Windows Installer engine (msi.dll, only on Windows), the host of the custom actions:
// only the members that they call. Properties are held by name, one never set reads as "", and what an
// action does to the session is written to standard output, as the installer's log.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult { Success, UserExit, Failure }

    public enum InstallState { Absent, Local }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public FeatureInfoCollection Features { get; } = new FeatureInfoCollection();

        public string this[string name]
        {
            get { return properties.TryGetValue(name, out string value) ? value : ""; }
            set
            {
                properties[name] = value;
                Console.WriteLine("Property: " + name + " = " + value);
            }
        }

        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }
    }

    public class FeatureInfoCollection
    {
        private readonly Dictionary<string, FeatureInfo> features = new Dictionary<string, FeatureInfo>();

        public FeatureInfo this[string name]
        {
            get
            {
                if (!features.TryGetValue(name, out FeatureInfo feature))
                {
                    features[name] = feature = new FeatureInfo(name);
                }
                return feature;
            }
        }
    }

    public class FeatureInfo
    {
        private readonly string name;
        private InstallState requestState;

        internal FeatureInfo(string name)
        {
            this.name = name;
        }

        public InstallState RequestState
        {
            get { return requestState; }
            set
            {
                requestState = value;
                Console.WriteLine("Feature: " + name + " = " + value);
            }
        }
    }
}
