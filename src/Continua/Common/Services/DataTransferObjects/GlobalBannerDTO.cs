/*
 * Carries a global banner's content and display options. Hash reduces the enabled flag, message
 * type, content, icon flag and dismissible flag to one fingerprint string.
 */
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Shared.Extensions;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract]
    public class GlobalBannerDTO : DataTransferObject
    {
        [DataMember(Order = 1)]
        public string Content { get; set; }

        [DataMember(Order = 2)]
        public BannerMessageType MessageType { get; set; }

        [DataMember(Order = 3)]
        public bool ShowIcon { get; set; }

        [DataMember(Order = 4)]
        public bool IsDismissible { get; set; }

        [DataMember(Order = 5)]
        public bool IsEnabled { get; set; }

        [DataMember(Order = 6)]
        public bool HasChanged { get; set; }
        /// <summary>
        /// Hash is not a data member and is recomputed on each read. HasChanged is not part of its
        /// input. For example, an enabled banner with content "Hi", no icon and dismissible is
        /// formatted as "True_{type}_Hi_False_True" before Hash() is applied.
        /// </summary>
        public string Hash
        {
            get
            {
                return string.Format("{0}_{1}_{2}_{3}_{4}", this.IsEnabled, this.MessageType, this.Content, this.ShowIcon, this.IsDismissible).Hash();
            }
        }
    }
}
