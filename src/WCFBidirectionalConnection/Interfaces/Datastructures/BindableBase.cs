using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace WCFBidirectionalConnection.Interfaces.Datastructures
{
    /// <summary>
    /// All [DataMember] properties defined in a DataContract derived class will
    /// automatically become property accessors for the values of the Dictionary.
    /// This is useful, when you want to pass more stuff from the server to a client
    /// without imposing the client to know all other objects.
    /// 
    /// This implementation also implements INotifyPropertyChanged.
    /// </summary>
    [DataContract(IsReference = true)]
    public class BindableBase : INotifyPropertyChanged
    {
        [DataMember] private Dictionary<string, object> properties = new Dictionary<string, object>();
        [NonSerialized] private Dictionary<string, object> unSerialized = new Dictionary<string, object>();

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Deserialization bypasses field initializers, so both dictionaries can arrive null
            // and must be recreated before any getter runs.
            if (properties == null)
                properties = new Dictionary<string, object>();
            if (unSerialized == null)
                unSerialized = new Dictionary<string, object>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected object Get([CallerMemberName] string name = null)
        {
            return Get(properties, name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected object GetPrivate([CallerMemberName] string name = null)
        {
            return Get(unSerialized, name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private object Get(Dictionary<string, object> data, string propertyName)
        {
            object value;

            // A missing key is filled with the default of the property type and stored, so later
            // reads of the same name skip finding that type.
            if (data.TryGetValue(propertyName, out value))
                return value;

            // The untyped getter has no type argument, so the type is that of the property with
            // this name: a getter that the JIT inlined leaves no frame of its own on the call
            // stack. The stack is asked only when no property has this name.
            var type = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(p => p.Name == propertyName)?.PropertyType ?? GetDynamicCallerType();
            var defaultValue = GetDefaultValue(type);

            data[propertyName] = defaultValue;
            return defaultValue;
        }

        protected T GetValue<T>([CallerMemberName] string name = null)
        {
            return GetValue<T>(properties, name);
        }
        protected T GetPrivateValue<T>([CallerMemberName] string name = null)
        {
            return GetValue<T>(unSerialized, name);
        }

        protected T GetValue<T>(Dictionary<string, object> data, string propertyName)
        {
            object value;

            // The cast throws if a stored value is of another type than T, e.g. a boxed int read
            // as long.
            if (data.TryGetValue(propertyName, out value))
                return (T)value;

            var defaultValue = (T)GetDefaultValue(typeof(T));

            data[propertyName] = defaultValue;
            return defaultValue;
        }

        /// Get the Type of the calling property by looking "2 frames back" 
        /// in the StackTrace. Make sure that the calling method is a plain
        /// property accessor and nothing else.
        ///
        /// This is a rather expensive operation, so be sparse with Getter and
        /// Setter in time-critical places.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Type GetDynamicCallerType()
        {
            // Skipping three frames passes this method, the private Get and the public Get or
            // GetPrivate, leaving the property accessor at frame zero.
            var stackTrace = new StackTrace(3);
            var sf = stackTrace.GetFrame(0);
            var pa = sf.GetMethod() as MethodInfo;
            return pa.ReturnType;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object GetDefaultValue(Type type)
        {
            // Reference types default to null; value types get a boxed zeroed instance, e.g. 0 for
            // int or false for bool.
            if (!type.IsValueType)
                return null;

            return Activator.CreateInstance(type);
        }

        protected bool Set<T>(
            T newValue,
            [CallerMemberName] string name = null)
        {
            var currValue = GetValue<T>(properties, name);

            // Setting an equal value raises no PropertyChanged and returns false, so bindings are
            // not refreshed needlessly.
            if (EqualityComparer<T>.Default.Equals(newValue, currValue))
                return false;

            properties[name] = newValue;
            OnPropertyChanged(name);
            return true;
        }

        protected bool SetPrivate<T>(
            T newValue,
            [CallerMemberName]
            string name = null)
        {
            var currValue = GetValue<T>(unSerialized, name);

            if (EqualityComparer<T>.Default.Equals(newValue, currValue))
                return false;

            // Values set here live only in the field not marked DataMember, so they are not part
            // of the data contract, yet still raise PropertyChanged.
            unSerialized[name] = newValue;
            OnPropertyChanged(name);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertyChanged<T>(Expression<Func<T>> propertyExpresion)
        {
            // Only works for a plain member access such as () => Name; any other expression body
            // makes the cast throw.
            var memberExpression = (MemberExpression)propertyExpresion.Body;
            OnPropertyChanged(memberExpression.Member.Name);
        }
    }
}
