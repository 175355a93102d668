using System;
using System.Collections.Generic;
using System.Linq;

namespace SolneRo
{
    /// <summary>
    /// The named values of one request, sent as a form by Post or as a query by Get.
    /// </summary>
    public class ApiParam : Dictionary<string, string>
    {
        //表单内容 k1=v1&k2=v2，键和值都经过转义
        public string PostString()
        {
            return string.Join("&", this.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        }
        //查询字符串 ?k1=v1&k2=v2，直接接在路径后面
        public string GetString()
        {
            return "?" + PostString();
        }
    }
}
