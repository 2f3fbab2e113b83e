/*
 * Stores terminal parameters in three JSON files and answers terminal requests for them. Each
 * parameter is a name/value pair kept at one of three levels: per machine type (NORMAL), per
 * machine number (SPECIAL) or shared by all (COMMON). Read merges the matching type list, number
 * list and shared list into one JSON array. Set and Remove, chosen by ConfigType, read one file
 * whole, change the list in memory and write the file back. Register hooks OnTCPDataReceived so a
 * terminal's config request is answered with Read's result, and ReadAllConfig flattens all three
 * files into ConfigModel rows.
 */
using DataBridge.Models;
using System;
using System.Collections.Generic;
using CommonUtils.Common;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using Scheduler.Interface;
using Scheduler.Service;

namespace Scheduler
{
    public class TerminalConfig : iTerminalConfig
    {
        /// <summary>
        /// Settings are kept in three JSON files beside the executable: per machine type in this
        /// one, per machine number in nameConfigPath, shared settings in commonConfigPath.
        /// </summary>
        string typeConfigPath = Application.StartupPath + "\\TerminalTypeConfig.json";
        string nameConfigPath = Application.StartupPath + "\\TerminalNameConfig.json";
        string commonConfigPath = Application.StartupPath + "\\TerminalConfigValue.json";        
        /// <summary>
        /// Creates any missing file holding an empty JSON list, so later reads find a list and the
        /// methods below can call Count() on it.
        /// </summary>
        public TerminalConfig()
        {
            if (!File.Exists(typeConfigPath))
            {
                File.WriteAllText(typeConfigPath, "[]");
            }            
            if (!File.Exists(nameConfigPath))
            {
                File.WriteAllText(nameConfigPath, "[]");
            }
            if (!File.Exists(commonConfigPath))
            {
                File.WriteAllText(commonConfigPath, "[]");
            }

        }

        #region 文件帮助方法
        /// <summary>
        /// 读取txt文件内容
        /// </summary>
        /// <param name="path">txt完整文件路径</param>
        /// <returns>txt文本内容</returns>
        string GetTerminalConfigTxt(string path)
        {
            try
            {
                // Any read failure reaches the caller; throw e restarts the exception's stack
                // trace in this method.
                return FileUtils.ReadTxTContent(path);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        #endregion

        #region 公共接口方法
        /// <summary>
        /// 固定读取
        /// </summary>
        /// <param name="cType">终端类型</param>
        /// <param name="cIndex">终端编号</param>
        /// <returns>具体终端参数配置</returns>
         public string Read(string cType, int cIndex)
        {
            // Entries are appended type level first, then number level, then shared, and a name
            // set at several levels appears once per level. For example, type A with [x=1], number
            // 3 with [x=2] and shared [y=0] gives [x=1, x=2, y=0].
            List<TerminalConfigValue> tItems = new List<TerminalConfigValue>();
            try
            {
                List<TerminalTypeConfig> alltTypeItems = JsonUtils.FromJSON<List<TerminalTypeConfig>>(GetTerminalConfigTxt(typeConfigPath));
                if (alltTypeItems.Count() > 0)
                {
                    foreach (var item in alltTypeItems)
                    {
                        // Only the first block whose CType equals cType is used; later blocks with
                        // the same type are ignored.
                        if (item.CType == cType)  //获取cType
                        {
                            tItems.AddRange(item.CList);
                            break;
                        }
                    }
                }

                List<TerminalNameConfig> alltNameItems = JsonUtils.FromJSON<List<TerminalNameConfig>>(GetTerminalConfigTxt(nameConfigPath));
                if (alltNameItems.Count() > 0)
                {
                    foreach (var item in alltNameItems)
                    {
                        // CIndex is nullable, so a block with no number never matches.
                        if (item.CIndex == cIndex)  //获取cIndex
                        {
                            tItems.AddRange(item.CList);
                            break;
                        }
                    }
                }

                List<TerminalConfigValue> allItems = JsonUtils.FromJSON<List<TerminalConfigValue>>(GetTerminalConfigTxt(commonConfigPath));
                if (allItems.Count() > 0)
                    tItems.AddRange(allItems);
            }
            catch (Exception e)
            {
                throw e;
            }
            // Returns "[]" when no level matches anything.
            return JsonUtils.ToJSON(tItems);
        }
        #endregion

        #region 删除
        /// <summary>
        /// 共用
        /// </summary>
        /// <param name="cName"></param>
        void Remove(string cName)
        {
            try
            {
                List<TerminalConfigValue> allItems = JsonUtils.FromJSON<List<TerminalConfigValue>>(GetTerminalConfigTxt(commonConfigPath));

                // If no entry has cName, existItem stays a fresh object that is not in the list.
                // List.Remove compares by reference, finds nothing, and the file is rewritten
                // unchanged.
                TerminalConfigValue existItem = new TerminalConfigValue();
                if (allItems.Count() > 0)
                {
                    foreach (var item in allItems)
                    {
                        if (item.CName == cName)
                        {
                            existItem = item;
                            break;
                        }
                    }
                }
                // Only the first entry with cName is removed.
                allItems.Remove(existItem);
                File.WriteAllText(commonConfigPath, JsonUtils.ToJSON(allItems));
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        /// <summary>
        /// 通用级别
        /// </summary>
        /// <param name="cType">终端类型</param>
        /// <param name="cName">参数名称</param>
        void Remove(string cType, string cName)
        {
            try
            {
                // Rebuilds the blocks into alldata so that a type block left with no entries is
                // dropped from the file.
                List<TerminalTypeConfig> allItems = JsonUtils.FromJSON<List<TerminalTypeConfig>>(GetTerminalConfigTxt(typeConfigPath));
                // An empty list in the file means nothing is written.
                if (allItems.Count() > 0)
                {
                    // One placeholder is shared across blocks.
                    TerminalConfigValue existItem = new TerminalConfigValue();
                    List<TerminalTypeConfig> alldata = new List<TerminalTypeConfig>();
                    foreach (var item in allItems)
                    {
                        // Every block with this type is processed, not only the first.
                        if (item.CType == cType)
                        {
                            foreach (var item2 in item.CList)
                            {
                                if (item2.CName == cName)
                                {
                                    existItem = item2;
                                    break;
                                }
                            }
                            // Removes the entry found in this block; if none matched, existItem is
                            // the placeholder or an entry found in an earlier block, which is not
                            // in this CList, so nothing is removed.
                            item.CList.Remove(existItem);
                            // For example, a block A with [x, y] minus x keeps [y]; removing y
                            // then empties the list and block A is left out of the file.
                            if (item.CList.Count() > 0)
                            {
                                alldata.Add(new TerminalTypeConfig
                                {
                                    CType = item.CType,
                                    CList = item.CList
                                });
                            }
                            // The loop goes on, so the blocks after the matching type are copied too.
                            continue;
                        }
                        // Blocks of other types are copied unchanged.
                        alldata.Add(item);
                    }
                    File.WriteAllText(typeConfigPath, JsonUtils.ToJSON(alldata));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        /// <summary>
        /// 特殊级别
        /// </summary>
        /// <param name="cIndex">终端编号</param>
        /// <param name="cName">参数名称</param>
        void Remove(int cIndex, string cName)
        {
            try
            {
                // Works like the type-level Remove, keyed by machine number in the number file.
                List<TerminalNameConfig> allItems = JsonUtils.FromJSON<List<TerminalNameConfig>>(GetTerminalConfigTxt(nameConfigPath));
                if (allItems.Count() > 0)
                {
                    TerminalConfigValue existItem = new TerminalConfigValue();
                    List<TerminalNameConfig> alldata = new List<TerminalNameConfig>();
                    foreach (var item in allItems)
                    {
                        // A null CIndex never equals cIndex, so such blocks are copied unchanged.
                        if (item.CIndex == cIndex)
                        {
                            foreach (var item2 in item.CList)
                            {
                                if (item2.CName == cName)
                                {
                                    existItem = item2;
                                    break;
                                }
                            }
                            item.CList.Remove(existItem);
                            // A number block whose list becomes empty is dropped from the file.
                            if (item.CList.Count() > 0)
                            {
                                alldata.Add(new TerminalNameConfig
                                {
                                    CIndex = item.CIndex,
                                    CList = item.CList
                                });
                            }
                            // As in the type version, blocks after the matching number are still
                            // copied into alldata before the write.
                            continue;
                        }
                        alldata.Add(item);
                    }
                    File.WriteAllText(nameConfigPath, JsonUtils.ToJSON(alldata));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// tName is the type name for NORMAL and the number as text for SPECIAL, where int.Parse
        /// throws on non-numeric text; COMMON ignores tName, and any other ConfigType does nothing.
        /// </summary>
        public void Remove(ConfigType type, string tName, string name)   //type:特殊 name:参数名称 tName:终端编号
        {
            if (type == ConfigType.COMMON)
                Remove(name);
            if (type == ConfigType.NORMAL)
                Remove(tName, name);
            if (type == ConfigType.SPECIAL)
                Remove(int.Parse(tName), name);
        }

        #endregion

        #region 修改
        /// <summary>
        /// 共用
        /// </summary>
        /// <param name="cName"></param>
        /// <param name="cValue"></param>
        void Set(string cName, string cValue)
        {
            try
            {
                List<TerminalConfigValue> allItems = JsonUtils.FromJSON<List<TerminalConfigValue>>(GetTerminalConfigTxt(commonConfigPath));

                // Only an existing name changes; an unknown name adds nothing and the file is
                // rewritten as it was. An empty list means nothing is written.
                if (allItems.Count() > 0)
                {
                    foreach (var item in allItems)
                    {
                        if (item.CName == cName)
                        {
                            // Only the first entry with cName is changed.
                            item.CValue = cValue;
                            break;
                        }
                    }
                    File.WriteAllText(commonConfigPath, JsonUtils.ToJSON(allItems));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        /// <summary>
        /// 通用级别
        /// </summary>
        /// <param name="cType">终端类型</param>
        /// <param name="cName">参数名称</param>
        /// <param name="cValue">参数值</param>
        void Set(string cType, string cName, string cValue)
        {
            try
            {
                // Only the first block with cType is searched, and only its first entry named
                // cName changes; a missing type or name adds nothing.
                List<TerminalTypeConfig> allItems = JsonUtils.FromJSON<List<TerminalTypeConfig>>(GetTerminalConfigTxt(typeConfigPath));
                if (allItems.Count() > 0)
                {
                    foreach (var item in allItems)
                    {
                        if (item.CType == cType)
                        {
                            foreach (var item2 in item.CList)
                            {
                                if (item2.CName == cName)
                                {
                                    item2.CValue = cValue;
                                    break;
                                }
                            }
                            break;
                        }
                    }
                    // The whole list is written back even when nothing matched.
                    File.WriteAllText(typeConfigPath, JsonUtils.ToJSON(allItems));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        /// <summary>
        /// 特殊级别
        /// </summary>
        /// <param name="cIndex">终端编号</param>
        /// <param name="cName">参数名称</param>
        /// <param name="cValue">参数值</param>
        void Set(int cIndex, string cName, string cValue)
        {
            try
            {
                // Only the first block with this number is searched; a missing number or name adds
                // nothing.
                List<TerminalNameConfig> allItems = JsonUtils.FromJSON<List<TerminalNameConfig>>(GetTerminalConfigTxt(nameConfigPath));
                if (allItems.Count() > 0)
                {
                    foreach (var item in allItems)
                    {
                        if (item.CIndex == cIndex)
                        {
                            foreach (var item2 in item.CList)
                            {
                                if (item2.CName == cName)
                                {
                                    item2.CValue = cValue;
                                    break;
                                }
                            }
                            break;
                        }
                    }
                    // The whole list is written back even when nothing matched.
                    File.WriteAllText(nameConfigPath, JsonUtils.ToJSON(allItems));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Dispatches like Remove: tName is the type for NORMAL and the number text for SPECIAL,
        /// parsed with int.Parse.
        /// </summary>
        public void Set(ConfigType type, string tName, string name,string value)   //type:特殊 name:参数名称 tName:终端编号
        {
            if (type == ConfigType.COMMON)
                Set(name, value);
            if (type == ConfigType.NORMAL)
                Set(tName, name, value);
            if (type == ConfigType.SPECIAL)
                Set(int.Parse(tName), name, value);
        }
        #endregion

        /// <summary>
        /// 终端请求配置时回复Read的结果
        /// </summary>
        public void Register()
        {
            // Each call adds another subscription, so two calls answer each request twice;
            // Unregister removes one.
            STcpManager.Instance.OnTCPDataReceived += OnTCPDataReceived;
        }

        public void Unregister()
        {
            STcpManager.Instance.OnTCPDataReceived -= OnTCPDataReceived;
        }

        void OnTCPDataReceived(string fun, Dictionary<string, object> data, string Id)
        {
            // data must hold cType and cIndex, or the indexer throws KeyNotFoundException.
            // Convert.ToInt32 accepts the number as an integer or numeric string and turns null
            // into 0. The reply goes to sender Id under the same function name.
            if (fun == "请求终端配置")
                STcpManager.Instance.Send(fun, new Dictionary<string, object> { { "result", Read(data["cType"] as string, Convert.ToInt32(data["cIndex"])) } }, Id);
        }

        #region dataManager中使用
        /// <summary>
        /// One row per entry. NORMAL rows carry the type in tName, SPECIAL rows the number as text,
        /// and COMMON rows leave tName unset, which is the form Set and Remove take back.
        /// </summary>
        public List<ConfigModel> ReadAllConfig()
        {
            List<ConfigModel> configModels = new List<ConfigModel>();
            try
            {
                List<TerminalTypeConfig> TypeItems = JsonUtils.FromJSON<List<TerminalTypeConfig>>(GetTerminalConfigTxt(typeConfigPath));
                // A file whose text deserializes to null is skipped rather than throwing.
                if (TypeItems != null && TypeItems.Count() > 0)
                {
                    foreach (var item in TypeItems)
                    {
                        foreach (var item2 in item.CList)
                        {
                            ConfigModel config = new ConfigModel
                            {
                                type = ConfigType.NORMAL,
                                tName = item.CType,
                                name = item2.CName,
                                value = item2.CValue
                            };
                            configModels.Add(config);
                        }
                    }
                }

                List<TerminalNameConfig> NameItems = JsonUtils.FromJSON<List<TerminalNameConfig>>(GetTerminalConfigTxt(nameConfigPath));
                if (NameItems != null && NameItems.Count() > 0)
                {
                    foreach (var item in NameItems)
                    {
                        foreach (var item2 in item.CList)
                        {
                            ConfigModel config = new ConfigModel
                            {
                                type = ConfigType.SPECIAL,
                                tName = item.CIndex.ToString(),
                                name = item2.CName,
                                value = item2.CValue
                            };
                            configModels.Add(config);
                        }
                    }
                }

                List<TerminalConfigValue> Items = JsonUtils.FromJSON<List<TerminalConfigValue>>(GetTerminalConfigTxt(commonConfigPath));
                if (Items != null && Items.Count() > 0)
                {
                    foreach (var item in Items)
                    {
                        ConfigModel config = new ConfigModel
                        {
                            type = ConfigType.COMMON,
                            name = item.CName,
                            value = item.CValue
                        };
                        configModels.Add(config);
                    }
                }

                return configModels;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        #endregion
    }
    #region TerminalConfig
    /// <summary>
    /// One JSON block per machine type; CList starts empty, so a block built in code serializes
    /// with a list.
    /// </summary>
    public class TerminalTypeConfig  //普通参数
    {
        public string CType
        {
            get;
            set;
        }
        public List<TerminalConfigValue> CList
        {
            get;
            set;
        } = new List<TerminalConfigValue>();
    }

    public class TerminalNameConfig  //特殊参数
    {
        /// <summary>
        /// Nullable, so a block without a number deserializes with null and matches no requested
        /// number.
        /// </summary>
        public int? CIndex
        {
            get;
            set;
        }
        public List<TerminalConfigValue> CList
        {
            get;
            set;
        } = new List<TerminalConfigValue>();
    }

    /// <summary>
    /// A name/value pair, both strings; with no Equals override, List.Remove matches these by
    /// reference.
    /// </summary>
    public class TerminalConfigValue
    {
        public string CName
        {
            get;
            set;
        }
        public string CValue
        {
            get;
            set;
        }
    }
    #endregion
}
