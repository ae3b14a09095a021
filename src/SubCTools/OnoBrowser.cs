using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SubCTools.Zeroconf
{
    public class OnoBrowser
    {
        public Task<IEnumerable<CameraInfo>> GetCamerasAsync()
        {
            throw new NotImplementedException();
        }
    }
}
