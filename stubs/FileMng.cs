// Stand-in for the platform's attachment store (Solvarix.SyncPlant.Bll.Frame.FileMng), which is
// not rebuilt: saving a bill's attachments stores nothing, so the caller's transaction goes on.
using System.Data.Common;
using System.Xml;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Solvarix.SyncPlant.Bll.Frame
{
    public class FileMng
    {
        public void SaveFiles(XmlDocument request, Database db, DbTransaction tx)
        {
        }
    }
}
