/*
 * Plain data holders: a TypeLibInfo carries a library's name, GUID, version, path and
 * ComponentInfo array, and each ComponentInfo holds a component's types, GUID string, events,
 * properties and IndexProperty entries.
 */
using System;
using System.Reflection;

namespace ComExplorerNamespace
{
    public class ComponentInfo
    {
        public Type ComponentType = null;
        public Type OriginalType = null;
        public String Guid = null;
        /// <summary>
        /// The arrays start empty rather than null, so they can be iterated before anything fills
        /// them.
        /// </summary>
        public EventInfo[] Events = new EventInfo[0];
        public PropertyInfo[] Properties = new PropertyInfo[0];
        public IndexProperty[] IndexProperties = new IndexProperty[0];
        public Type EventMulticaster = null;
    }
    public class IndexProperty
    {
        public String ShortName;
        public MethodInfo MethodGet;
        public MethodInfo MethodSet;
    }

    public class TypeLibInfo
    {
        public String Name = "";
        public ComponentInfo[] Components;
        public Guid ID = Guid.Empty;
        public String Version = "";
        public String Path = "";

        public TypeLibInfo()
        {
            Components = new ComponentInfo[0];
        }
    }

}
