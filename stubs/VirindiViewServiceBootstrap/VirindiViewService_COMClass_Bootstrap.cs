// Stand-in for the VirindiViewServiceBootstrap assembly of Virindi View Service: it only reports that the chain load goes on.
using System;

namespace VirindiViewServiceBootstrap
{
    public static class VirindiViewService_COMClass_Bootstrap
    {
        public static void ContinueChainload()
        {
            Console.WriteLine("VVS bootstrap: chain load continues");
        }
    }
}
