using System.Collections.Generic;
using Scheduler.Model;

namespace Scheduler.Service
{
    class DeployS
    {
        private static DeployS instance;
        public static DeployS Instance
        {
            get
            {
                if (instance == null)
                    instance = new DeployS();
                return instance;
            }
        }

        /// <summary>
        /// 终端已部署的类型（列表本身）；未知终端返回空列表
        /// </summary>
        public List<string> GetTerminalDeployTypes(string id)
        {
            TerminalItem tItem = TerminalManaer.Instance.GetTerminalItem(id);
            return tItem == null ? new List<string>() : tItem.DeployedTypes;
        }
    }
}
