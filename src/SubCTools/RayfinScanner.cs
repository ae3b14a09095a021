using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace SubCTools.Networking
{
    public static class RayfinScanner
    {
        public static Task<IEnumerable<IPAddress>> GetRayfins()
        {
            throw new NotImplementedException();
        }
    }
}
