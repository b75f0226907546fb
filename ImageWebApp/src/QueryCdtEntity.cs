namespace ImageWebApp
{
    /// <summary>
    /// 查询条件实体类
    /// </summary>
    public class QueryCdtEntity
    {
        /// <summary>
        /// 运单号
        /// </summary>
        public string Awb { get; set; }

        /// <summary>
        /// 运单类型
        /// </summary>
        public string AwbType { get; set; }

        /// <summary>
        /// 机构
        /// </summary>
        public string QueryOrg { get; set; }

        /// <summary>
        /// 起始日期
        /// </summary>
        public string BeginDate { get; set; }

        /// <summary>
        /// 截止日期
        /// </summary>
        public string EndDate { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public QueryCdtEntity()
        {
            //直接初始化为空字符串，否则在拼接条件表达式的时候没法判断
            Awb = "";
            // Every field starts as "" so QueryData can pass Awb and QueryOrg to RemoveChars
            // without a null check.
            AwbType = "";
            QueryOrg = "";
            BeginDate = "";
            EndDate = "";
        }
    }
}
