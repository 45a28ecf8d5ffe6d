/*
 * Holds a route's polyline, distance and map file name, with the original polyline and distance
 * kept beside the current ones. The first constructor starts both copies from the same values and
 * copies any via points into a new list. The second restores separate current and original values
 * and splits a semicolon-joined via-point string. In both, IsCustomized starts true only when
 * there are via points; ClearViaPoints does not reset it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZennoRa
{
    public class RouteDetail
    {
        private bool isCustomized;

        public RouteDetail(string polyLine, string dist, string filename, IList<string> viaPoints = null)
        {
            PolyLineData = polyLine;
            PolyLineDataOrg = polyLine;
            Distance = dist;
            DistanceOrg = dist;
            MapFileName = filename;
            ViaPoints = viaPoints == null ? new List<string>() : viaPoints.ToList();
            IsCustomized = ViaPoints.Any();
        }


        public RouteDetail(string polyLine, string orgPolyline, string dist, string orgDistance, string filename, string viaPointsStr)
        {
            PolyLineData = polyLine;
            PolyLineDataOrg = orgPolyline;
            Distance = dist;
            DistanceOrg = orgDistance;
            MapFileName = filename;
            ViaPoints = new List<string>();
            SetViapointsFromString(viaPointsStr);
            IsCustomized = ViaPoints.Any();
        }

        void SetViapointsFromString(string viaPointsStr)
        {
            if (!string.IsNullOrEmpty(viaPointsStr))
            {
                // Split keeps empty pieces, so "a;;b" adds three via points, one of them empty.
                var tmpViaPoints = viaPointsStr.Split(';');
                ViaPoints.Clear();
                if (tmpViaPoints != null && tmpViaPoints.Any())
                {
                    foreach (var item in tmpViaPoints)
                    {
                        ViaPoints.Add(item);
                    }
                }
            }
        }

        public void ClearViaPoints()
        {
            ViaPoints.Clear();
        }

        public string PolyLineData { get; set; }

        public string Distance { get; set; }
        public string PolyLineDataOrg { get; set; }

        public string DistanceOrg { get; set; }

        public string FerryDistance { get; set; }

        public string FerryDistanceOrg { get; set; }

        public string MapFileName { get; set; }

        public List<string> ViaPoints { get; set; }

        public bool IsCustomized { get; set; }
    }
}
