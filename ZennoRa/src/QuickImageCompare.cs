using System.Collections.Generic;

namespace ZennoRa
{
    /// <summary>
    /// Orders quick images by creation time, the latest first; nulls come first.
    /// </summary>
    public class QuickImageCompare : IComparer<QuickImageDescription>
    {
        public int Compare(QuickImageDescription image1, QuickImageDescription image2)
        {
            if (image1 == null)
            {
                return image2 == null ? 0 : -1;
            }
            if (image2 == null)
            {
                return 1;
            }
            return image2.CreateDateTime.CompareTo(image1.CreateDateTime);
        }
    }
}
