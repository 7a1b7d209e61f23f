/*
 * Sets up the default protobuf-net runtime model once. It keeps DateTime kinds, prepares the
 * PropertyCollectorDTO serializer and registers three subtypes with tags offset from startRef.
 */
using System;
using ProtoBuf;

using Continua.Stepping.Common;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Common.Services
{
    public static class ProtoConfigure
    {
        /// <summary>
        /// Set after the first run, so later calls do nothing.
        /// </summary>
        private static bool _configured = false;

        /// <summary>
        /// With the default startRef of 100, the tags are 110, 120 and 130. Both ends must use the
        /// same tags. Once the model is configured, a call with a different startRef has no effect.
        /// </summary>
        public static void ConfigureProtoBuf(int startRef = 100)
        {
            if (_configured == false)
            {
                ProtoBuf.Meta.RuntimeTypeModel.Default.IncludeDateTimeKind = true;
                Serializer.PrepareSerializer<PropertyCollectorDTO>();

                ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(Continua.Stepping.Common.Action)]
                    .AddSubType(startRef + 10, typeof(SurrogateAction));

                ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(Message)]
                    .AddSubType(startRef + 20, typeof(MessageGroup));

                ProtoBuf.Meta.RuntimeTypeModel.Default[typeof(NamedEntityDTO)]
                    .AddSubType(startRef + 30, typeof(EntityWithProjectDTO));

                _configured = true;
            }
        }
    }
}
