/*
 * Converts plug-in objects to and from XML with XmlSerializer, logging an
 * InvalidOperationException and returning null instead of rethrowing. The static Deserialize and
 * Serialize make a throwaway instance and call FromString or AsString. Both go through Serializer,
 * which builds one XmlSerializer per closed TPlugIn type, given the types PlugInManager reports.
 * FromString first rewrites type names from TypeRegistry substitutions, then calls Loaded(true) on
 * the result.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.Extensibility;

namespace Continua.API.PlugIns
{
    public class PluginXMLSerializer<TPlugIn> where TPlugIn:class, IPlugIn
    {
        /// <summary>
        /// Static in a generic class, so each closed TPlugIn type has its own cached serializer,
        /// shared by all instances of that type.
        /// </summary>
        static XmlSerializer _serializer;
        private XmlSerializer Serializer { 
            get 
            { 
                if (_serializer!=null) return _serializer;
                // The second null check inside the lock ensures only the first caller builds the
                // serializer; later callers return the cached one without locking.
                lock(this)
                {
                    if (_serializer == null) { 
                        Type[] additionalTypes = GetAdditionalTypes();
                        _serializer = new XmlSerializer(typeof(TPlugIn), additionalTypes);                        
                    }
                }
                return _serializer;
            } 
        }
        /// <summary>
        /// Rewrites each registered type name with plain string replacement, covering opening tags
        /// with attributes, bare tags, closing tags and xsi:type values. With Old mapped to New,
        /// &lt;Old a="1"&gt; becomes &lt;New a="1"&gt;.
        /// </summary>
        protected string SubstituteTypes(string value)
        {
            var typeSubstitutions = TypeRegistry<TPlugIn>.TypeSubstitutes;

            if (typeSubstitutions != null && typeSubstitutions.Count > 0)
            { 
                foreach(var typeSubst in typeSubstitutions)
                {
                    var originalType = typeSubst.Key;
                    var substituteType = typeSubst.Value;

                    value = value.Replace("<" + originalType + " ", "<" + substituteType + " ");
                    value = value.Replace("<" + originalType + ">", "<" + substituteType + "> ");
                    value = value.Replace("</" + originalType + ">", "</" + substituteType + "> ");
                    value = value.Replace("xsi:type=\"" + originalType + "\"", "xsi:type=\"" + substituteType + "\"");
                }
            }

            return value;
        }

        protected Type[] GetAdditionalTypes()
        {
            var plugMgr = new PlugInManager<TPlugIn>();

            return plugMgr.GetPlugInTypes().ToArray();
        }

        protected void OnDeserialized(TPlugIn value) 
        {
            // A failed deserialization yields null, and the null-conditional call skips Loaded in
            // that case.
            value?.Loaded(true);
        }

        public static TPlugIn Deserialize(string value)
        { 
            PluginXMLSerializer<TPlugIn> self = new PluginXMLSerializer<TPlugIn>();

            return self.FromString(value);
        }

        public static string Serialize(TPlugIn value)
        { 
            PluginXMLSerializer<TPlugIn> self = new PluginXMLSerializer<TPlugIn>();

            return self.AsString(value);
        }

        public TPlugIn FromString(string value)
        { 
            value = this.SubstituteTypes(value); 

            using (StringReader reader = new StringReader(value)) { 
                try 
                { 
                    var val = (TPlugIn)Serializer.Deserialize(reader);
                    OnDeserialized(val); 
                    return val; 
                } 
                catch (System.InvalidOperationException ex) 
                {
                    // For an unrecognised type the inner message is logged as is; other failures
                    // log the detailed exception text.
                    var outerMessage = ex.InnerException != null && ex.InnerException.Message.Contains( "specified type was not recognized" ) 
                        ? ex.InnerException.Message 
                        : ex.ToDetailedString();
                    return this.OnDeserializationFailure(outerMessage);
                }
            }
        }

        public string AsString(TPlugIn value)
        { 
            // Null in gives null out, without touching the serializer.
            if (value == null) return null;

            using(MemoryStream stream = new MemoryStream()) {
                try
                {
                    Serializer.Serialize(stream, value);
                }
                catch(System.InvalidOperationException ex)
                {
                    this.OnSerializationFailure(ex.ToDetailedString());
                    return null;
                }

                // Serialize leaves the stream at its end, so it is rewound before being read back
                // as text.
                stream.Seek(0, SeekOrigin.Begin); 
 
                string result = null; 

                using(StreamReader reader = new StreamReader(stream)) {
                    result = reader.ReadToEnd(); 
                } 

                return result; 
            } 
        }

        protected TPlugIn OnDeserializationFailure(string message)
        { 
            Log.Write.Error( "Persistence", $"Failed to deserialize type of '{typeof( TPlugIn ).Name}': {message}" ); 
            // The class constraint makes default(TPlugIn) null, so callers of FromString and
            // Deserialize must check for null.
            return default(TPlugIn); 
        }

        protected void OnSerializationFailure(string message)
        {
            Log.Write.Error( "Persistence", $"Failed to serialize type of '{typeof( TPlugIn ).Name}': {message}" );
        }
    }

}
