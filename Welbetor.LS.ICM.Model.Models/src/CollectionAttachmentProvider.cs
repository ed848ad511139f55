using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// The attachments on the handling unit's collection side (its sample rack): the one at the
    /// standard place, the additional one, the optional micro tray and the block tray, and the
    /// one the cells are collected into.
    /// </summary>
    public class CollectionAttachmentProvider
    {
        public CollectionAttachment Attachment { get; private set; }

        public AdditionalAttachment AdditionalAttachment { get; private set; }

        public CollectionAttachment OptionalAttachment { get; private set; }

        public CollectionAttachment BlockAttachment { get; private set; }

        /// <summary> The warning of the last read (empty: none) </summary>
        public string WarningMessage { get; private set; }

        /// <summary> The attachments on the rack now (standard, optional, block) </summary>
        public List<CollectionAttachment> UsableAttachmentList { get; private set; } = new List<CollectionAttachment>();

        /// <summary> The attachment the cells are collected into (one of the usable ones) </summary>
        public CollectionAttachment SelectedAttachment { get; set; }

        /// <summary>
        /// Takes what was read from the rack. The selection stays when its attachment is still on
        /// the rack, and is the standard place's otherwise.
        /// </summary>
        public void SetAttachment(CollectionAttachment attachment, AdditionalAttachment additionalAttachment, CollectionAttachment optionalAttachment, CollectionAttachment blockAttachment, string warningMessage)
        {
            this.Attachment = attachment;
            this.AdditionalAttachment = additionalAttachment;
            this.OptionalAttachment = optionalAttachment;
            this.BlockAttachment = blockAttachment;
            this.WarningMessage = warningMessage;
            this.UsableAttachmentList = new[] { attachment, optionalAttachment, blockAttachment }.Where(item => item != null).ToList();
            if (!this.UsableAttachmentList.Contains(this.SelectedAttachment))
            {
                this.SelectedAttachment = attachment;
            }
        }
    }
}
