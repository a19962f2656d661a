using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;

namespace WCFBidirectionalConnection.Interfaces
{
    /// <summary>
    /// A data contract resolver which can serialize types defined in external assemblies (not strictly included in the assembly).
    /// Derives from <see cref="System.Runtime.Serialization.DataContractResolver" />.
    /// </summary>
    /// <seealso cref="System.Runtime.Serialization.DataContractResolver" />
    public class ManualDataContractResolver : DataContractResolver
    {
        /// <summary>
        /// These lists are static and shared by the single instance. Registering something rebuilds
        /// the map from all of them.
        /// </summary>
        private static List<Assembly> assemblies = new List<Assembly>();
        private static List<Attribute> attributes = new List<Attribute>();
        private static List<Type> types = new List<Type>();

        private Dictionary<string, Type> typesByNamespace;
        private Dictionary<Type, string> typesByType;

        private static ManualDataContractResolver instance;

        /// <summary>
        /// Singleton like instance approach, because serialzers instantiate the resolver without any knowledge of the requried parameters.
        /// </summary>
        /// <value>
        /// The instance.
        /// </value>
        public static ManualDataContractResolver Instance
        {
            get
            {
                // This lazy creation has no lock, so two threads reading Instance at the same time
                // could each create an instance.
                if (instance == null)
                {
                    instance = new ManualDataContractResolver();
                }

                return instance;
            }
        }

        /// <summary>
        /// Registers an assembly holding (shared) definitions needed by service and client and collects all available types.
        /// </summary>
        /// <param name="assembly">The value that identifies an assembly.</param>
        public static void RegisterAssembly(Assembly assembly)
        {
            assemblies.Add(assembly);

            // The full map is rebuilt on each registration, so calling RegisterAssembly repeatedly
            // rescans every registered assembly each time.
            Instance.ConstructTypeMap();
        }

        /// <summary>
        /// Registers an attribute and collects all available types which are flagged with the given attribute.
        /// </summary>
        /// <param name="attribute">The value that identifies an attribute.</param>
        public static void RegisterAttribute(Attribute attribute)
        {
            attributes.Add(attribute);
            
            Instance.ConstructTypeMap();
        }

        /// <summary>
        /// Registers a type and adds it to the serializer mapping.
        /// </summary>
        /// <param name="type">The value that identifies a type.</param>
        public static void RegisterType(Type type)
        {
            types.Add(type);
            
            Instance.ConstructTypeMap();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ManualDataContractResolver"/> class.
        /// </summary>
        private ManualDataContractResolver()
        {
            typesByNamespace = new Dictionary<string, Type>();
            typesByType = new Dictionary<Type, string>();
        }

        /// <summary>
        /// Constructs the type mapping from the collected types.
        /// </summary>
        private void ConstructTypeMap()
        {
            //collect all types defined in registered assemblies which are flagged with a previously registered attribute
            IEnumerable<System.Type> collTypes = assemblies.SelectMany(assembly => assembly.GetTypes().Where(type => attributes.Any(attribute => type.GetCustomAttributes(attribute.GetType(), true).Any())));

            // Explicitly registered types are added after the attribute-discovered ones, so for
            // the same name they overwrite the earlier mapping.
            AddTypesToMap(collTypes);
            AddTypesToMap(types);
        }

        /// <summary>
        /// Adds the types to the type mapping contract.
        /// </summary>
        /// <param name="availableTypes">An instance of <see cref="IEnumerable{type}"/>.</param>
        private void AddTypesToMap(IEnumerable<Type> availableTypes)
        {
            foreach (Type type in availableTypes)
            {
                // The key is the type's full name with its declaring types and type arguments, so
                // nested types and closed generic types of the same name stay apart. For a type
                // with no namespace, the key starts with ".".
                string ns = type.Namespace == null ? "." + type : type.ToString();

                typesByNamespace[ns] = type;
                typesByType[type] = ns;
            }
        }

        /// <inheritdoc />
        public override bool TryResolveType(Type type, Type declaredType, DataContractResolver knownTypeResolver, out XmlDictionaryString typeName, out XmlDictionaryString typeNamespace)
        {
            if (typesByType.ContainsKey(type))
            {
                XmlDictionary dic = new XmlDictionary();
                typeName = dic.Add(type.Name);
                // The type's full name is written as the XML namespace. ResolveName looks types up
                // by that namespace value, so the two methods must agree on this.
                typeNamespace = dic.Add(typesByType[type]);

                return true;
            }

            // Unregistered types fall through to the default known-type resolver.
            return knownTypeResolver.TryResolveType(type, declaredType, null, out typeName, out typeNamespace);
        }

        /// <inheritdoc />
        public override Type ResolveName(string typeName, string typeNamespace, Type declaredType, DataContractResolver knownTypeResolver)
        {
            // The lookup uses the namespace alone; typeName is ignored for registered types.
            if (typesByNamespace.ContainsKey(typeNamespace))
            {
                return typesByNamespace[typeNamespace];
            }

            return knownTypeResolver.ResolveName(typeName, typeNamespace, null, knownTypeResolver);
        }
    }
}
