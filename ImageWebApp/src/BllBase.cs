/*
 * Base class for the data classes. It keeps one SqlConnection per instance, created the first time
 * OpenDbConnection runs, using the dbConnectionString app setting, and reused by later calls.
 * Subclasses store their SqlCommand and SqlDataAdapter in the shared protected fields. Callers
 * pair OpenDbConnection with CloseDbConnection in a finally block.
 */
namespace ImageWebApp
{
    using System;
    using System.Configuration;
    using System.Data.SqlClient;
    using System.Web;

    /// <summary>
    /// 业务逻辑类的基类
    /// </summary>
    public class BllBase
    {
        /// <summary>
        /// 数据库连接
        /// </summary>
        protected SqlConnection sqlConn;
        /// <summary>
        /// SQL命令
        /// </summary>
        protected SqlCommand sqlCom;
        /// <summary>
        /// 数据库阅读器
        /// </summary>
        protected SqlDataReader sqlReader;
        /// <summary>
        /// 数据库适配器
        /// </summary>
        protected SqlDataAdapter sqlAdapter;

        /// <summary>
        /// 打开数据库连接
        /// </summary>
        protected void OpenDbConnection()
        {
            // The connection is created lazily, so after CloseDbConnection a later call on the
            // same instance reopens the same connection object.
            if (sqlConn == null)
            {
                sqlConn = new SqlConnection(GetDbConnString());
            }

            // Opening only when the connection is not already open lets repeated calls avoid the
            // exception that Open throws on an open connection.
            if (sqlConn.State != System.Data.ConnectionState.Open)
            {
                sqlConn.Open();
            }
        }

        /// <summary>
        /// 关闭数据库连接
        /// </summary>
        protected void CloseDbConnection()
        {
            // Close keeps the object, so OpenDbConnection can open it again without building a new
            // one.
            if (sqlConn != null)
            {
                sqlConn.Close();
            }
        }

        /// <summary>
        /// 取得数据库连接字符串
        /// </summary>
        /// <returns></returns>
        protected string GetDbConnString()
        {
            return ConfigurationManager.AppSettings["dbConnectionString"];
        }

        /// <summary>
        /// 取得每页显示记录数
        /// </summary>
        /// <returns></returns>
        protected int GetRecordsPerPage()
        {
            return BllHelpers.GetRecordsPerPage();
        }

        /// <summary>
        /// 移除危险字符
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        protected string RemoveChars(string src)
        {
            return src.Replace("--", "").Replace("'", "").Replace("/*", "").Replace("*/", "");
        }
    }
}
