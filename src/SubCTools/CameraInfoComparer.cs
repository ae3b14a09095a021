/*
 * Orders cameras by preferred name, ordinal, so a camera with no name sorts by its address text.
 */
using System;
using System.Collections.Generic;
using SubCTools.Zeroconf;

namespace SubCTools.Helpers
{
    public class CameraInfoComparer : IComparer<CameraInfo>
    {
        public int Compare(CameraInfo x, CameraInfo y)
        {
            return string.Compare(x.PreferredName, y.PreferredName, StringComparison.Ordinal);
        }
    }
}
