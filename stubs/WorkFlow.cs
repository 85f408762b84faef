// Stand-in for the workflow engine's contracts (Solvarix.SyncPlant.WorkFlow.Activities). The engine
// itself is not rebuilt: the example program plays its part and calls the bills through these.
using System.Xml;
using Solvarix.Common;

namespace Solvarix.SyncPlant.WorkFlow.Activities
{
    public class RouteArgs
    {
        public string DataGuid { get; set; }
        public string CustomString { get; set; }
        public string CustomStringName { get; set; }
        public string Opinion { get; set; }
        public string UserGuid { get; set; }
    }

    public interface IBizForm
    {
        OperateResult Save(string xmlBizData);
        OperateResult Save(XmlDocument bizData);
    }

    public interface IRouteHandle
    {
        bool Backwards(RouteArgs args);
        bool Forwards(RouteArgs args);
        void BlankOut(RouteArgs args);
    }
}
