using System.Collections.Generic;
using DataBridge.Models;

namespace Scheduler.Interface
{
    /// <summary>
    /// Terminal configuration store. Set and Remove address an entry by ConfigType, table name and
    /// field name, while Read takes a type string and an index instead.
    /// </summary>
    interface iTerminalConfig
    {
        /// <summary>
        /// 注册请求终端配置
        /// </summary>
        void Register();

        /// <summary>
        /// 撤销请求终端配置
        /// </summary>
        void Unregister();

        /// <summary>
        /// 设置参数
        /// </summary>
        /// <param name="type">配置类型</param>
        /// <param name="tName">表名</param>
        /// <param name="name">字段名</param>
        /// <param name="value">字段值</param>
        void Set(ConfigType type, string tName, string name, string value);

        /// <summary>
        /// 读取参数
        /// </summary>
        /// <param name="cType">配置类型</param>
        /// <param name="cIndex">配置索引</param>
        string Read(string cType, int cIndex);

        /// <summary>
        /// 读取所有配置
        /// </summary>
        List<ConfigModel> ReadAllConfig();

        /// <summary>
        /// 移除配置
        /// </summary>
        void Remove(ConfigType type, string tName, string name);
    }
}
