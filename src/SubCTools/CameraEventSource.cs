using System;
using SubCTools.Zeroconf;

namespace SubCTools.Extras.Communicators
{
    public class CameraEventSource
    {
        public event EventHandler<CameraInfo> OnRayfinFound;

        public event EventHandler OnComplete;

        public void BeginScan()
        {
            throw new NotImplementedException();
        }
    }
}
