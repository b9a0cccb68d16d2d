/*
 * Lets JavaScriptSerializer.Deserialize(text, typeof(object)) return JSON objects as dynamic
 * wrappers around the serializer's dictionaries. Member access is resolved anew on each read, and
 * serializing is refused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Web.Script.Serialization;

namespace Telerik.Platform.Core.Converters
{
    /// <summary>
    /// Registered with a JavaScriptSerializer, makes Deserialize(text, typeof(object)) give an
    /// object read with dynamic: members by name (null when missing), nested objects, and
    /// arrays as lists.
    /// </summary>
    public class JsonConverter : JavaScriptConverter
    {
        public override IEnumerable<Type> SupportedTypes
        {
            get { return new[] { typeof(object) }; }
        }

        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            // The dictionary is kept by reference, not copied.
            return new JsonObject(dictionary);
        }

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            throw new NotSupportedException("JsonConverter only reads JSON.");
        }

        private class JsonObject : DynamicObject
        {
            private readonly IDictionary<string, object> members;

            public JsonObject(IDictionary<string, object> members)
            {
                this.members = members;
            }

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                object value;
                // A missing member leaves value null, and returning true makes that null the
                // result instead of a binder error.
                this.members.TryGetValue(binder.Name, out value);
                result = Wrap(value);
                return true;
            }

            /// <summary>
            /// Wrapping happens on every read, so each access to a nested array builds a new list
            /// and edits to it are lost.
            /// </summary>
            private static object Wrap(object value)
            {
                var dictionary = value as IDictionary<string, object>;
                if (dictionary != null)
                    return new JsonObject(dictionary);
                var list = value as IEnumerable;
                // Strings are enumerable too and are excluded so they stay strings.
                if (list != null && !(value is string))
                    return list.Cast<object>().Select(Wrap).ToList();
                return value;
            }
        }
    }
}
