using DataBridge.Models;
using System.Collections.Generic;

namespace Scheduler.Interface
{
    /// <summary>
    /// Deployment service for terminal software packs; pack contents travel as byte arrays. The
    /// list from GetAllPacksInfo describes what GetUpdate takes back, and GetDelete names the packs
    /// to remove for one local pack.
    /// </summary>
    interface iDeployS
    {
        /// <summary>
        /// 修改系统配置
        /// </summary>
        /// <param name="cType">配置类型</param>
        /// <param name="fName">文件名或文件夹名</param>
        /// <param name="fContentB64">文件内容base64</param>
        void SetFile(string cType, string fName, byte[] fContentB64);

        /// <summary>
        /// 文件删除
        /// </summary>
        /// <param name="cType">配置类型</param>
        /// <param name="fName">文件列表，比如["文件名1","文件名2"]</param>
        void DelFile(string cType, List<string> fName);

        /// <summary>
        /// 请求获取全部终端软件包数据及其校验信息
        /// </summary>
        /// <returns>获取的远程信息</returns>
        List<DeployPackInfo> GetAllPacksInfo();

        /// <summary>
        /// 获取压缩的原软件包（base64）
        /// </summary>
        /// <param name="cType">要求获取的版本类型</param>
        /// <returns>压缩的软件包（base64）</returns>
        byte[] GetCompletelyPack(string cType);

        /// <summary>
        /// 获取压缩的更新软件包（base64）
        /// </summary>
        /// <param name="filesInfo">要求做软件包更新的版本信息（列表）</param>
        /// <returns>压缩的更新软件包（base64）</returns>
        byte[] GetUpdate(List<DeployPackInfo> filesInfo);

        /// <summary>
        /// 返回当前远程终端对装备包是否做删除操作
        /// </summary>
        /// <param name="filesInfo">本地包信息</param>
        /// <returns>需要删除的包</returns>
        List<string> GetDelete(DeployPackInfo filesInfo);
    }
}
