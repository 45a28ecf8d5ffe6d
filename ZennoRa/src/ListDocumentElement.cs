/*
 * Data holder that pairs a Guid and a file name with integer status and belongs-to values, all set
 * by the constructor and writable later.
 */
using System;

namespace ZennoRa
{
    public class ListDocumentElement
    {
        public Guid Id { get; set; }
        public string FileName { get; set; }
        public int Status { get; set; }
        public int BelongsTo { get; set; }
        public ListDocumentElement(Guid id, string fileName, int status, int belongsTo)
        {
            Id = id;
            FileName = fileName;
            Status = status;
            BelongsTo = belongsTo;
        }


    }
}
