/*
 * One selectable value of a field's lookup list. It names its field and code and carries a primary
 * code, a description, an icon, an attachment-expectation code and a settlement Guid, storing only
 * what the constructor is given.
 */
using System;

namespace ZennoRa
{
    public class LookupDefinition
    {
        public LookupDefinition(string fieldName, string primaryCode, string code, string description, Guid settlementGuid, string icon, int attachmentExpectation)
        {
            this.FieldName = fieldName;
            this.PrimaryCode = primaryCode;
            this.Code = code;
            this.Description = description;
            this.SettlementGuid = settlementGuid;
            this.Icon = icon;
            this.AttachmentExpectation = attachmentExpectation;

        }

        public string FieldName { get; set; }
        public string PrimaryCode { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public Guid SettlementGuid { get; set; }
        public string Icon { get; set; }
        public int AttachmentExpectation { get; set; }
    }
}
