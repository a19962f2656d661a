using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.ServiceModel.Description;
using System.Xml.Serialization;
using WCFBidirectionalConnection.Interfaces;
using WCFBidirectionalConnection.Interfaces.Datastructures;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// A BindableBase as its callers write one: serialized, private and untyped properties.
    /// </summary>
    [DataContract(IsReference = true)]
    public class Settings : BindableBase
    {
        public int Count { get { return (int)Get(); } set { Set(value); } }
        public string Name { get { return (string)Get(); } set { Set(value); } }
        public double Scratch { get { return (double)GetPrivate(); } set { SetPrivate(value); } }
        public object Payload { get { return Get(); } set { Set(value); } }
    }

    /// <summary>
    /// A class that XmlSerializer writes with a dictionary before another member.
    /// </summary>
    public class Holder
    {
        public SerializableDictionary<string, int> Map { get; set; } = new SerializableDictionary<string, int>();
        public string After { get; set; }
    }

    /// <summary>
    /// Tests of the data structures and the service contract.
    /// </summary>
    public class InterfacesTests
    {
        /// <summary>
        /// Writes the value with XmlSerializer and reads it back.
        /// </summary>
        private static T XmlRoundTrip<T>(T value)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, value);
            return (T)serializer.Deserialize(new StringReader(writer.ToString()));
        }

        /// <summary>
        /// Writes the settings with DataContractSerializer, using the given resolver, and reads them back.
        /// </summary>
        internal static Settings DataContractRoundTrip(Settings settings, DataContractResolver resolver)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(Settings),
                new DataContractSerializerSettings { DataContractResolver = resolver });
            MemoryStream stream = new MemoryStream();
            serializer.WriteObject(stream, settings);
            stream.Position = 0;
            return (Settings)serializer.ReadObject(stream);
        }

        /// <summary>
        /// Reads Count in code that the JIT optimizes at once, with the getter inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        private static string ReadCountInlined(Settings settings)
        {
            return settings.Count.ToString();
        }

        [Fact]
        public void BindableBaseDefaultsNotifiesAndSerializesOnlyTheSetValues()
        {
            Assert.Equal("0", ReadCountInlined(new Settings()));

            Settings s = new Settings();
            List<string> changed = new List<string>();
            s.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            Assert.Equal(0, s.Count);
            Assert.Null(s.Name);
            Assert.Equal(0.0, s.Scratch);

            s.Count = 3;
            s.Count = 3;
            s.Name = "a";
            s.Scratch = 1.5;
            Assert.Equal(new[] { "Count", "Name", "Scratch" }, changed);

            Settings back = DataContractRoundTrip(s, null);

            Assert.Equal(3, back.Count);
            Assert.Equal("a", back.Name);
            Assert.Equal(0.0, back.Scratch);
        }

        [Fact]
        public void SerializableDictionaryRoundTripsAsRootAndBeforeAnotherMember()
        {
            SerializableDictionary<string, int> filled = new SerializableDictionary<string, int> { { "a", 1 }, { "b", 2 } };

            foreach (SerializableDictionary<string, int> map in new[] { new SerializableDictionary<string, int>(), filled })
            {
                Assert.Equal(map, XmlRoundTrip(map));

                Holder holder = XmlRoundTrip(new Holder { Map = map, After = "tail" });
                Assert.Equal(map, holder.Map);
                Assert.Equal("tail", holder.After);
            }
        }

        [Fact]
        public void DoubleXYOperatorsMakeNewValues()
        {
            DoubleXY a = new DoubleXY(3, 4);
            DoubleXY b = new DoubleXY(1, -2);

            Assert.Equal("X=4, Y=2", (a + b).ToString("0.##"));
            Assert.Equal("X=2, Y=6", (a - b).ToString("0.##"));
            Assert.Equal("X=6, Y=8", (a * 2).ToString("0.##"));
            Assert.Equal("X=6, Y=8", (2 * a).ToString("0.##"));
            Assert.Equal("X=1.5, Y=2", (a / 2).ToString("0.##"));
            Assert.Equal(5, a.Length());
            Assert.Equal("X=3, Y=4", a.ToString("0.##"));

            DoubleXY c = new DoubleXY();
            c.CopyValueFrom(a);
            c.X = 0;
            Assert.Equal("X=0, Y=4", c.ToString("0.##"));
            Assert.Equal(3, a.X);
        }

        [Fact]
        public void ServiceContractHasSixOperationsAndOneWayUnregister()
        {
            ContractDescription contract = ContractDescription.GetContract(typeof(IWCFBidirectionalService));

            Assert.Equal(
                new[] { "Help", "IsAvailable", "RegisterClient", "SendMessage", "SendMessageData", "UnregisterClient" },
                contract.Operations.Select(o => o.Name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.True(contract.Operations.Find("UnregisterClient").IsOneWay);
            Assert.False(contract.Operations.Find("RegisterClient").IsOneWay);
        }
    }

    /// <summary>
    /// A type that the resolver tests register by itself.
    /// </summary>
    [DataContract]
    public class RegisteredPoint
    {
        [DataMember] public int X;
    }

    /// <summary>
    /// Marks the types that the resolver finds in a registered assembly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SharedTypeAttribute : Attribute
    {
    }

    /// <summary>
    /// A type that the resolver tests find through its assembly and attribute.
    /// </summary>
    [DataContract, SharedType]
    public class DiscoveredLabel
    {
        [DataMember] public string Text;
    }

    /// <summary>
    /// The resolver's registrations are static, so its tests stay in this one class.
    /// </summary>
    public class ManualDataContractResolverTests
    {
        /// <summary>
        /// Carries the payload in a BindableBase through DataContractSerializer with the resolver.
        /// </summary>
        private static object RoundTrip(object payload)
        {
            return InterfacesTests.DataContractRoundTrip(new Settings { Payload = payload }, ManualDataContractResolver.Instance).Payload;
        }

        [Fact]
        public void RegisteredTypeRoundTrips()
        {
            ManualDataContractResolver.RegisterType(typeof(RegisteredPoint));

            RegisteredPoint back = Assert.IsType<RegisteredPoint>(RoundTrip(new RegisteredPoint { X = 5 }));

            Assert.Equal(5, back.X);
        }

        [Fact]
        public void TypeFoundThroughAssemblyAndAttributeRoundTrips()
        {
            ManualDataContractResolver.RegisterAssembly(typeof(DiscoveredLabel).Assembly);
            ManualDataContractResolver.RegisterAttribute(new SharedTypeAttribute());

            DiscoveredLabel back = Assert.IsType<DiscoveredLabel>(RoundTrip(new DiscoveredLabel { Text = "shared" }));

            Assert.Equal("shared", back.Text);
        }
    }
}
