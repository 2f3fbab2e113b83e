using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using CommonUtils.Common;
using DataBridge.Models;
using Scheduler.Interface;
using Scheduler.Model;

namespace Scheduler.Service
{
    /// <summary>
    /// 终端装备包服务：每个类型(cType)一个目录
    /// </summary>
    class DeployS : iDeployS
    {
        string packPath = Application.StartupPath + "\\DeployPacks";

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

        private DeployS()
        {
            // Only the single instance subscribes, so each pack request is answered once.
            STcpManager.Instance.OnTCPDataReceived += OnTCPDataReceived;
        }

        /// <summary>
        /// 回复终端的装备包请求；整包或更新包获取后其类型加入终端的已部署类型
        /// </summary>
        void OnTCPDataReceived(string fun, Dictionary<string, object> data, string Id)
        {
            // Messages of other names are left to other listeners and get no reply from here.
            object result;
            if (fun == "请求获取全部终端软件包数据及其校验信息")
                result = GetAllPacksInfo();
            else if (fun == "获取压缩的原软件包")
            {
                // A missing pack answers null, and AddDeployedType then records nothing, since it
                // checks the folder.
                result = GetCompletelyPack(data["cType"] as string);
                AddDeployedType(Id, data["cType"] as string);
            }
            else if (fun == "获取压缩的更新软件包")
            {
                // The parsed value is written back to JSON and read again, so the pack infos come
                // out typed whatever form parsing gave them.
                List<DeployPackInfo> infos = JsonUtils.FromJSON<List<DeployPackInfo>>(JsonUtils.ToJSON(data["filesInfo"]));
                result = GetUpdate(infos);
                foreach (DeployPackInfo info in infos)
                    AddDeployedType(Id, info.cType);
            }
            else if (fun == "返回当前远程终端对装备包是否做删除操作")
                result = GetDelete(JsonUtils.FromJSON<DeployPackInfo>(JsonUtils.ToJSON(data["filesInfo"])));
            else
                return;
            // The reply carries the request's own name.
            STcpManager.Instance.Send(fun, new Dictionary<string, object> { { "result", result } }, Id);
        }

        /// <summary>
        /// Changes the terminal's own list in place; for an unknown terminal the list is a fresh
        /// one and the change is lost. A type is added only once, and only while its pack folder
        /// exists.
        /// </summary>
        void AddDeployedType(string Id, string cType)
        {
            List<string> types = GetTerminalDeployTypes(Id);
            if (Directory.Exists(PackDir(cType)) && !types.Contains(cType))
                types.Add(cType);
        }

        string PackDir(string cType)
        {
            return Path.Combine(packPath, cType);
        }

        /// <summary>
        /// Only files directly in the pack folder count, and the folder must exist. MD5 is
        /// lowercase hex without dashes: "hello" gives 5d41402abc4b2a76b9719d911017c592.
        /// </summary>
        DeployPackInfo PackInfo(string cType)
        {
            DeployPackInfo info = new DeployPackInfo { cType = cType };
            using (MD5 md5 = MD5.Create())
                foreach (string file in Directory.GetFiles(PackDir(cType)))
                    info.files[Path.GetFileName(file)] = BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLower();
            return info;
        }

        /// <param name="entries">压缩包内名称及文件路径</param>
        static byte[] Zip(Dictionary<string, string> entries)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The archive is disposed before ToArray, since its central directory is written
                // on dispose; without that the bytes are not a readable zip.
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create))
                    foreach (var entry in entries)
                        zip.CreateEntryFromFile(entry.Value, entry.Key);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The bytes are written as given, replacing a file of that name; the first file of a new
        /// type creates its pack.
        /// </summary>
        public void SetFile(string cType, string fName, byte[] fContentB64)
        {
            Directory.CreateDirectory(PackDir(cType));
            File.WriteAllBytes(Path.Combine(PackDir(cType), fName), fContentB64);
        }

        public void DelFile(string cType, List<string> fName)
        {
            // While the folder exists, a name that is not there is passed over. The folder stays
            // even when emptied, so the type is still listed.
            foreach (string name in fName)
                File.Delete(Path.Combine(PackDir(cType), name));
        }

        public List<DeployPackInfo> GetAllPacksInfo()
        {
            if (!Directory.Exists(packPath))
                return new List<DeployPackInfo>();
            // Every subfolder is one pack, and its folder name is the cType.
            return Directory.GetDirectories(packPath).Select(d => PackInfo(Path.GetFileName(d))).ToList();
        }

        /// <returns>整个装备包的zip，装备包不存在时为null</returns>
        public byte[] GetCompletelyPack(string cType)
        {
            if (!Directory.Exists(PackDir(cType)))
                return null;
            // Entries carry bare file names, unlike GetUpdate, which prefixes the cType.
            return Zip(Directory.GetFiles(PackDir(cType)).ToDictionary(file => Path.GetFileName(file), file => file));
        }

        /// <returns>各装备包中缺少或MD5不同的文件的zip，名称为"cType/文件名"</returns>
        public byte[] GetUpdate(List<DeployPackInfo> filesInfo)
        {
            Dictionary<string, string> entries = new Dictionary<string, string>();
            // Types without a pack folder add nothing; with nothing to send, the result is still a
            // valid empty zip.
            foreach (DeployPackInfo info in filesInfo.Where(i => Directory.Exists(PackDir(i.cType))))
                foreach (var file in PackInfo(info.cType).files)
                {
                    string md5;
                    // Files the terminal holds but the pack lacks are left out; GetDelete names
                    // those.
                    if (!info.files.TryGetValue(file.Key, out md5) || md5 != file.Value)
                        entries[info.cType + "/" + file.Key] = Path.Combine(PackDir(info.cType), file.Key);
                }
            return Zip(entries);
        }

        public List<string> GetDelete(DeployPackInfo filesInfo)
        {
            string dir = PackDir(filesInfo.cType);
            // With no pack folder, every name the terminal holds is returned.
            List<string> names = Directory.Exists(dir) ? Directory.GetFiles(dir).Select(Path.GetFileName).ToList() : new List<string>();
            return filesInfo.files.Keys.Where(name => !names.Contains(name)).ToList();
        }

        /// <summary>
        /// 终端已部署的类型（列表本身）；未知终端返回空列表
        /// </summary>
        public List<string> GetTerminalDeployTypes(string id)
        {
            TerminalItem tItem = TerminalManager.Instance.GetTerminalItem(id);
            return tItem == null ? new List<string>() : tItem.DeployedTypes;
        }
    }
}
