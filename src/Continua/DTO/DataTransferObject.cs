/*
 * Abstract data-contract base that gives every transfer object ICloneable support.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.DTO
{
    [DataContract]
    public abstract class DataTransferObject : ICloneable
    {
        protected DataTransferObject()
        {
        }

        /// <returns> Shallow copy of a DataTransferObject </returns>
        public virtual object Clone()
        {
            // Copies field values only, so reference-type members stay shared between the original
            // and the copy.
            return MemberwiseClone();
        }
    }
}
