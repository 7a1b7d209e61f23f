/*
 * Serializable data contract for one property value, identified by namespace and name and
 * optionally tied to the collector that produced it. The constructors chain: the read-only variant
 * passes its single value as both Value and DefaultOrCollectedValue, and the collector variant
 * calls that one and then sets CollectorId. Each layer sets its own fields after the constructor
 * it calls has run.
 */
using Continua.Common.Expressions;
using Continua.DTO;
using System;
using System.Runtime.Serialization;

namespace Continua.Shared.PropertyCollectors.DTO
{
    [DataContract(Name = "Property")]
    public class PropertyDTO : DataTransferObject
    {
        public PropertyDTO()
        {
        }

        public PropertyDTO(string @namespace, string propertyName, string value, string defaultOrCollectedValue,  ElementType propertyType)
        {
            Namespace = @namespace;
            PropertyName = propertyName;
            Value = value;
            DefaultOrCollectedValue = defaultOrCollectedValue;
            PropertyType = propertyType;
            // Key is the dotted name in lower case, so namespace "Build" and name "Version" give
            // "build.version", and a null namespace gives ".version". Only this constructor, and
            // the ones chained to it, set Key; the parameterless constructor leaves it null.
            Key = (@namespace + "." + propertyName).ToLower();
        }

        /// <summary>
        /// The collected value and the default are the same string here, so the property starts out
        /// equal to its own default.
        /// </summary>
        public PropertyDTO(string @namespace, string propertyName, string value, ElementType propertyType, bool readOnly)
            :this(@namespace, propertyName, value, value, propertyType)
        {
            ReadOnly = readOnly;
        }

        public PropertyDTO(string @namespace, string propertyName, string value, ElementType propertyType, bool readOnly, Guid collectorId)
            :this(@namespace, propertyName, value, propertyType, readOnly)
        {
            CollectorId = collectorId;
        }

        [DataMember(Order = 1)]
        public Guid Id { get; set; }
        [DataMember(Order = 2)]
        public string Namespace { get; set; }
        [DataMember(Order = 3)]
        public string PropertyName { get; set; }
        [DataMember(Order = 4)]
        public string Key { get; set; }
        [DataMember(Order = 5)]
        public string Value { get; set; }
        [DataMember(Order = 6)]
        public ElementType PropertyType { get; set; }
        [DataMember(Order = 7)]
        public bool IsUserCreated { get; set; }
        [DataMember(Order = 8)]
        public string DefaultOrCollectedValue { get; set; }
        [DataMember(Order = 9)]
        public bool ReadOnly { get; set; }
        [DataMember(Order = 10)]
        public String Description { get; set; }
        [DataMember(Order = 11)]
        public Guid? CollectorId { get; set; }
    }
}
