/*
 * Groups lookup values under one field name; the public list starts empty.
 */
using System.Collections.Generic;
using ZennoRa;
using Xamarin.Forms;

namespace ZennoRa
{
    internal class LookupValuesForField
    {
        public LookupValuesForField(string fieldName)
        {
            this.FieldName = fieldName;
        }

        public List<LookupDefinition> lookupValues= new List<LookupDefinition>(); 
        public string FieldName { get; set; }
    }
}
