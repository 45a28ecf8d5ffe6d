/*
 * Describes fields and their relations. DependencyDefinition pairs a field name and value with a
 * reference field name and value, each with a type code. FieldDefinition holds one field's layout,
 * its list of lookup values and a decimal-places spec. Setting DecimalPlaces, which the
 * constructor also does, parses that spec into a minimum and a maximum, and DecimalPlacesesMinimum
 * and DecimalPlacesMaximum return them.
 */
using System;
using System.Collections.Generic;
using ZennoRa;

namespace ZennoRa
{
    internal class DependencyDefinition
    {
        public DependencyDefinition(string fieldName, string fieldValue, int fieldValueType, string refFieldName, string refFieldValue, int refFieldType)
        {
            this.FieldName = fieldName;
            this.FieldValue = fieldValue;
            this.FieldValueType = fieldValueType;
            this.ReferenceFieldName = refFieldName;
            this.ReferenceFieldValue = refFieldValue;
            this.ReferenceFieldType = refFieldType;
        }

        public string FieldName { get; set; }
        public string FieldValue { get; set; }
        public int FieldValueType { get; set; }
        public string ReferenceFieldName { get; set; }
        public string ReferenceFieldValue { get; set; }
        public int ReferenceFieldType { get; set; }
    }

    public class FieldDefinition
    {
        private string fieldCaption;
        private string decimalPlaces;
        /// <summary>
        /// Both bounds start at 2 and stay there until DecimalPlaces is set.
        /// </summary>
        private int decimalPlacesMinimum = 2;
        private int decimalPlacesMaximum = 2;

        /// <summary>
        /// This is the public field behind LookupValues, so both give the same list, and assigning
        /// LookupValues replaces it.
        /// </summary>
        public List<LookupDefinition> lookupValues = new List<LookupDefinition>();

        public FieldDefinition(string fieldName, string fieldCaption, int fieldType, int length, bool mandatory, DateTime creationTime, int belongsTo, string primaryField, bool editable, bool defaultVisibility, string decimalPlaces, int order)
        {
            this.FieldName = fieldName;
            this.fieldCaption = fieldCaption;
            this.FieldType = fieldType;
            this.Length = length;
            this.Mandatory = mandatory;
            this.CreationTime = creationTime;
            this.BelongsTo = belongsTo;
            this.PrimaryField = primaryField;
            this.Editable = editable;
            this.DecimalPlaces = decimalPlaces;
            this.DefaultVisibility = defaultVisibility;
            this.FieldOrder = order;
        }

        public List<LookupDefinition> LookupValues { get { return lookupValues; } set { lookupValues = value; } }

        public int DecimalPlacesesMinimum()
        {
            return decimalPlacesMinimum;
        }

        public int DecimalPlacesMaximum()
        {
            return decimalPlacesMaximum;
        }

        public int FieldOrder { get; set; }

        public string FieldName { get; set; }
        /// <summary>
        /// Falls back to FieldName when the caption is null or empty.
        /// </summary>
        public string FieldCaption { get { if (!string.IsNullOrEmpty(this.fieldCaption)) return this.fieldCaption; return FieldName; } set { this.fieldCaption = value; } }

        public int FieldType { get; set; }
        public int Length { get; set; }
        public bool Mandatory { get; set; }

        public DateTime CreationTime { get; set; }
        public string PrimaryField { get; set; }
        public int BelongsTo { get; set; }
        public bool Editable { get; set; }
        public bool DefaultVisibility { get; set; }

        /// <summary>
        /// The spec is either "min:max" or a single number. The setter derives both bounds from it,
        /// and for some malformed input it also rewrites the stored spec to "2:2".
        /// </summary>
        public string DecimalPlaces
        {
            get => decimalPlaces;
            set
            {
                decimalPlaces = value;
                // Null gives l = 0 and p = -1, so it lands in the no-colon branch, where both
                // bounds become 2 while the stored value stays null.
                int l = decimalPlaces?.Length ?? 0;
                int p = decimalPlaces?.IndexOf(':') ?? -1;
                //If only one character then it is 2 else treat 2 and 2
                if ((l == 1) && (p == 0))
                {
                    decimalPlaces = "2:2";
                    this.decimalPlacesMinimum = 2;
                    this.decimalPlacesMaximum = 2;
                }

                else if (p == -1)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(decimalPlaces))
                        {
                            this.decimalPlacesMinimum = Convert.ToInt32(decimalPlaces);
                            this.decimalPlacesMaximum = Convert.ToInt32(decimalPlaces);
                            
                        }
                        else
                        {
                            this.decimalPlacesMinimum = 2;
                            this.decimalPlacesMaximum = 2;
                        }
                    }
                    catch (Exception)
                    {
                        this.decimalPlacesMinimum = 2;
                        this.decimalPlacesMaximum = 2;
                    }
                }
                else if ((p == 0) && (l > 1))
                {
                    this.decimalPlacesMinimum = 0;
                    try
                    {
                        this.decimalPlacesMaximum = Convert.ToInt32(decimalPlaces.Substring(1));
                    }
                    catch (Exception)
                    {
                        this.decimalPlacesMaximum = 2;
                    }
                }
                else if (p + 1 == l)
                {
                    this.decimalPlacesMaximum = 20;
                    try
                    {
                        this.decimalPlacesMinimum = Convert.ToInt32(decimalPlaces.Substring(0, p));
                    }
                    catch (Exception)
                    {
                        this.decimalPlacesMinimum = 2;
                    }
                }
                else if (p > 0)
                {
                    try
                    {
                        this.decimalPlacesMinimum = Convert.ToInt32(decimalPlaces.Substring(0, p));
                        this.decimalPlacesMaximum = Convert.ToInt32(decimalPlaces.Substring(p + 1));
                    }
                    catch (Exception)
                    {
                        decimalPlaces = "2:2";
                        this.decimalPlacesMinimum = 2;
                        this.decimalPlacesMaximum = 2;
                    }

                }
                else
                {
                    decimalPlaces = "2:2";
                    this.decimalPlacesMinimum = 2;
                    this.decimalPlacesMaximum = 2;
                }
            }
        }
    }
}
