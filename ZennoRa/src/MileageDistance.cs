/*
 * Holds a distance as two strings, an entered value and a measured value, stored as the text
 * "entered;measured": ToString writes it, and SetValue or the one-string constructor reads it
 * back. FormatField shows the entered value, or the measured one when nothing was entered.
 */
using System;

namespace ZennoRa
{
    public class MileageDistance
    {
        public MileageDistance(string entered, string measured)
        {
            DistanceEntered = entered;
            DistanceMeasured = measured;
        }

        public MileageDistance(string distance)
        {
            SetValue(distance);
        }

        public void Clear()
        {
            DistanceEntered = String.Empty;
            DistanceMeasured = String.Empty;
        }

        public void CopyFrom(MileageDistance copyFrom)
        {
            DistanceEntered = copyFrom.DistanceEntered;
            DistanceMeasured = copyFrom.DistanceMeasured;
        }

        public string DistanceEntered { get; set; }
        public string DistanceMeasured { get; set; }

        public void SetValue(string dist)
        {
            char[] delimiters = {';'};
            // Example: "12;15;x" gives entered "12" and measured "15", and "x" is ignored. With no
            // semicolon only DistanceEntered is set, so DistanceMeasured keeps its old value.
            string[] f = (dist.Split(delimiters));
            int i = 0;
            foreach (var part in f)
            {
                switch (i++)
                {
                    case 0: DistanceEntered = part; break;
                    case 1: DistanceMeasured = part; break;

                    default:
                        break;
                }
            }
        }

        public string FormatField()
        {
            // Both null and empty count as not entered.
            if (!String.IsNullOrEmpty(DistanceEntered))
                return DistanceEntered;
            else
                return DistanceMeasured;
        }

        public override string ToString()
        {
            // A null field adds nothing, so two null fields give ";".
            return DistanceEntered + ";" + DistanceMeasured;
        }
    }
}
