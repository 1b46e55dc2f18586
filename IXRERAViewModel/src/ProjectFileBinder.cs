using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace IXRERAViewModel
{
    /// <summary>
    /// Lets the binary formatter create only the types a saved project holds: the model's own types
    /// and the framework's nullable values, lists, dictionaries and sizes they keep. A project file naming any other
    /// type is refused, and no other assembly is loaded for it.
    /// </summary>
    internal sealed class ProjectFileBinder : SerializationBinder
    {
        private static readonly string[] ModelAssemblies = { "WELSATROModel", "WELSATROModelInterfaces", "CMTimeManaged", "SpannedClips" };
        private static readonly string[] FrameworkAssemblies = { "mscorlib", "WindowsBase" };
        private static readonly Type[] FrameworkTypes = { typeof(string), typeof(Nullable<>), typeof(List<>), typeof(Dictionary<,>), typeof(KeyValuePair<,>),
            EqualityComparer<string>.Default.GetType().GetGenericTypeDefinition(), typeof(System.Windows.Size) };

        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = Type.GetType(typeName + ", " + assemblyName,
                name => ModelAssemblies.Contains(name.Name) || FrameworkAssemblies.Contains(name.Name) ? Assembly.Load(name) : null, null, false);
            if (type == null || !IsAllowed(type))
                throw new SerializationException("A project file may not hold the type " + typeName + ", " + assemblyName);
            return type;
        }

        private static bool IsAllowed(Type type)
        {
            if (type.IsArray)
                return IsAllowed(type.GetElementType());
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
                return IsAllowed(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsAllowed);
            return type.IsPrimitive || FrameworkTypes.Contains(type) || ModelAssemblies.Contains(type.Assembly.GetName().Name);
        }
    }
}
