/*
 * Plugin loading and shared helpers. AssemblyManager registers assemblies and their types under a
 * lock and creates instances by full type name, checked against a requested interface. Util lazily
 * creates one manager and loads a plugin DLL from the application base directory into it. Util
 * also reads XML attributes and opens the default rules document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.XPath;
using System.Xml.Xsl;
using HtmlAgilityPack;
using System.Reflection;
using Weldania.Extractor.StringExtractor;

namespace Weldania.Extractor
{
    public class AssemblyManager
    {
        private IList<Assembly> Assemblys
        {
            get;
            set;
        }

        private IList<Type> Types
        {
            get;
            set;
        }

        private object SyncRoot = new object();

        public AssemblyManager()
        {
            Assemblys = new List<Assembly>();
            Types = new List<Type>();
        }

        public void Add(Assembly asm)
        {
            lock (SyncRoot)
            {
                // An assembly already added keeps its types once.
                if (Assemblys.Contains(asm))
                    return;
                Assemblys.Add(asm);

                // Types from all added assemblies share one list, which is searched in the order
                // they were added.
                Type[] types = asm.GetTypes();
                if (types != null)
                {
                    foreach (Type type in types)
                    {
                        Types.Add(type);
                    }
                }
            }
        }

        public void WriteTo(TextWriter tw)
        {
            lock (SyncRoot)
            {
                foreach (Assembly asm in Assemblys)
                {
                    tw.WriteLine(asm.FullName);
                }
            }
        }

        public TInterface Create<TInterface>(string typeName, params object[] args) where TInterface : class
        {
            Type tmpType = null;
            lock (SyncRoot)
            {
                foreach (Type type in Types)
                {
                    // The first exact full-name match wins, e.g. "Ns.Foo"; a nested type needs its
                    // + form, such as "Ns.Outer+Inner".
                    if (type.FullName.Equals(typeName))
                    {
                        tmpType = type;
                        break;
                    }
                }
            }

            if (tmpType == null)
            {
                throw new TypeLoadException(string.Format("Type {0} does not exist.", typeName));
            }

            var returnValue = default(TInterface);

            // Any constructor failure, including no constructor that fits args, is rethrown as
            // TypeLoadException without the inner exception.
            try
            {
                returnValue = Activator.CreateInstance(tmpType, args) as TInterface;
            }
            catch
            {
                throw new TypeLoadException(string.Format("Type {0} creation failed.", typeName));
            }

            // An object that does not implement TInterface becomes null through the as-cast and is
            // reported as a conversion failure.
            if (returnValue == null)
            {
                throw new TypeLoadException(string.Format("Type {0} can't be converted to {1}.", typeName, typeof(TInterface).Name));
            }

            return returnValue;
        }
    }

    public class Util
    {
        private static AssemblyManager m_asmManager = null;
        public static AssemblyManager PluginAssemblyManager
        {
            get
            {
                // The manager must be assigned before LoadPlugin runs, because LoadPlugin reads
                // this property; in the other order the two would call each other endlessly.
                if (m_asmManager == null)
                {
                    m_asmManager = new AssemblyManager();
                    LoadPlugin();
                }

                return m_asmManager;
            }
        }

        public static string GetAttribute(XPathNavigator nav, string atbName)
        {
            return nav.GetAttribute(atbName, nav.GetNamespace(atbName));
        }

        /// <summary>
        /// Loads the plugin; an assembly loaded again is not registered twice.
        /// </summary>
        public static void Init()
        {
            LoadPlugin();
        }

        public static void LoadPlugin()
        {
            string pluginName = "Orc.Extractor.Plugin.dll";
            string filename = AppDomain.CurrentDomain.BaseDirectory + @"\" + pluginName;

            FileInfo fi = new FileInfo(filename);
            // If the plugin file is absent, nothing is loaded and no error is raised.
            if (fi.Exists)
            {
                var asm = Assembly.LoadFile(fi.FullName);
                PluginAssemblyManager.Add(asm);
            }
        }

        public static string GlobalRulePath = string.Empty;

        public static XPathDocument GetDefaultRulesDoc()
        {
            // GlobalRulePath must point to a readable XML file first, and the document is read
            // again on every call.
            return new XPathDocument(Util.GlobalRulePath); 
        }
    }
}
