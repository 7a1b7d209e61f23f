/*
 * Converts action trees to JSON and back with Json.NET, writing a $type name on every object so
 * each action returns as its own subclass. Type names are resolved by ContinuaBinder against two
 * static tables: Redirect maps old names to current types, and RegisterKnownActionType lists
 * accepted types. Any other name binds to PlaceholderAction, so a stage that refers to a missing
 * action still loads. Types must be registered before Deserialize for them to bind normally.
 * Helpers walk a loaded tree to assign ids or clear private properties.
 */
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Stepping.Actions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Continua.Stepping.Common
{
    public class ContinuaBinder : DefaultSerializationBinder
    {
        readonly Dictionary<string, Type> redirects;
        readonly Dictionary<string, Type> known;
        readonly Type placeholder;

        public ContinuaBinder(Dictionary<string, Type> redirects, Dictionary<string, Type> known, Type placeholder)
        {
            this.redirects = redirects;
            this.known = known;
            this.placeholder = placeholder;
        }

        // Return the redirected type for typeName if there is a redirect
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Keys have the form "TypeName, AssemblyName", the same shape the Simple assembly
            // format writes and that Redirect and RegisterKnownActionType build. Redirects are
            // checked before the known list, so a redirected name binds to its new type even if it
            // is also registered.
            string type_name = typeName + ", " + assemblyName;
            if (redirects.ContainsKey(type_name))
            {
                return redirects[type_name];
            }
            else if (!known.ContainsKey(type_name))
            {
                // This applies to every $type name the reader meets, not only to actions.
                return placeholder; // we dont know about this action
            }
            else
            {
                // Known names still go through the default resolution by assembly and type name.
                return base.BindToType(assemblyName, typeName);
            }
        }
    }

    public static class ActionSerializer
    {
        // map each type we may need to redirect
        static readonly Dictionary<string, Type> redirects = new Dictionary<string, Type>();
        static readonly Dictionary<string, Type> known = new Dictionary<string, Type>();
        static readonly Type placeholder = typeof(PlaceholderAction);

        // Add a mapping from PreviousAssemblyName, PreviousTypeName to new type 
        public static void Redirect<T>(string previousAssemblyName, string previousTypeName)
        {
            // If the same old name is redirected twice, the first mapping stays and later ones are
            // ignored.
            string type_name = string.Format("{0}, {1}", previousTypeName, previousAssemblyName);
            if (!redirects.ContainsKey(type_name))
            {
                redirects.Add(type_name, typeof(T));
            }
        }

        public static void RegisterKnownActionType(Type actionType)
        {
            // Cuts the assembly's full name at the first comma to get its simple name, matching
            // the Simple format. For example, type Foo.Bar in assembly Foo gets the key "Foo.Bar,
            // Foo" whatever version and culture follow.
            var typeAssemblyName = string.Format("{0}, {1}", actionType.FullName, actionType.Assembly.FullName.Split(',')
                .First());

            if (!known.ContainsKey(typeAssemblyName))
            {
                known.Add(typeAssemblyName, actionType);
            }
        }

        static JsonSerializer CreateSerializer()
        {
            // A new serializer is made for each call, and all of them share the static tables
            // through the binder. There is no depth limit, nulls are omitted when writing, unknown
            // JSON members are skipped when reading, and Objects type handling writes and reads
            // $type on every object.
            JsonSerializer serializer = new JsonSerializer()
            {
                MaxDepth = null,
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Include,
                TypeNameHandling = TypeNameHandling.Objects,
                TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple
            };

            serializer.Converters.Add(new StringEnumConverter());
            serializer.Converters.Add(new StringToIntConverter());
            serializer.Converters.Add(new StringToNIntConverter());
            serializer.SerializationBinder = new ContinuaBinder(redirects, known, placeholder);

            return serializer;
        }

        public static string Serialize(Action action)
        {
            var json_serializer = CreateSerializer();

            var sb = new StringBuilder();
            using (StringWriter sw = new StringWriter(sb))
            {
                json_serializer.Serialize(sw, action);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Loaded(true) runs over the whole tree before the result is returned. Any failure,
        /// including a JSON null root that leaves action null before Loaded is called, is rethrown
        /// as ActionMissingException with the original message appended and the original kept as
        /// the inner exception.
        /// </summary>
        public static Action Deserialize(string json)
        {
            var json_serializer = CreateSerializer();
            var reader = new StringReader(json);

            try
            {
                var action = json_serializer.Deserialize(reader, typeof(Action)) as Action;
                action.Loaded(true);
                return action;
            }
            catch (Exception e)
            {
                throw new ActionMissingException("Could not deserialize actions. " + e.Message, e);
            }
            finally
            {
                reader.Dispose();
            }
        }

        /// <summary>
        /// Only actions still holding Guid.Empty get a new id, so existing ids survive.
        /// ReassignIdentifiers below replaces every id it reaches, including ones already set.
        /// </summary>
        public static void AssignIdentifiers(Action action)
        {
            SteppingUtilities.Visit(action, a =>
            {
                if (a.Id == Guid.Empty)
                { a.Id = Guid.NewGuid(); }
                return true;
            });
        }

        public static void ReassignIdentifiers(Action action)
        {
            SteppingUtilities.Visit(action, a =>
            {
                a.Id = Guid.NewGuid();
                return true;
            });
        }

        /// <summary>
        /// Calls ResetPrivateProperties on each action Visit reaches.
        /// </summary>
        public static void ResetPrivateProperties(Action action)
        {
            SteppingUtilities.Visit(action, a =>
            {
                a.ResetPrivateProperties();
                return true;
            });
        }
    }
}
