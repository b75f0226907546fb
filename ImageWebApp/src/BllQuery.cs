/*
 * Runs one page of the image query. QueryData copies the condition fields into parameters of the
 * sp_img_QueryScanImage stored procedure and fills a DataSet through the inherited connection. It
 * returns the procedure's total match count through the ref argument. The Default and Default2
 * pages and the Style1 master call it for each page they show.
 */
namespace ImageWebApp
{
    using System.Data;
    using System.Data.SqlClient;

    /// <summary>
    /// 业务逻辑类：查询
    /// </summary>
    public class BllQuery : BllBase
    {
        /// <summary>
        /// 查询数据
        /// </summary>
        /// <param name="queryCdt">查询条件</param>
        /// <param name="currPage">当前页号</param>
        /// <param name="totalRecords">总记录数</param>
        /// <returns></returns>
        public DataSet QueryData(QueryCdtEntity queryCdt, int currPage, ref int totalRecords)
        {
            DataSet ds = new DataSet();

            try
            {
                OpenDbConnection();

                sqlCom = new SqlCommand("sp_img_QueryScanImage", sqlConn);
                sqlCom.CommandType = CommandType.StoredProcedure;
                // Only the waybill and organization strings pass through RemoveChars. The type and
                // the two date strings go in as they are.
                sqlCom.Parameters.Add("@awb", System.Data.SqlDbType.VarChar).Value = RemoveChars(queryCdt.Awb);
                sqlCom.Parameters.Add("@awbType", System.Data.SqlDbType.VarChar).Value = queryCdt.AwbType;
                sqlCom.Parameters.Add("@queryOrg", System.Data.SqlDbType.VarChar).Value = RemoveChars(queryCdt.QueryOrg);
                sqlCom.Parameters.Add("@beginDate", System.Data.SqlDbType.VarChar).Value = queryCdt.BeginDate;
                sqlCom.Parameters.Add("@endDate", System.Data.SqlDbType.VarChar).Value = queryCdt.EndDate;
                sqlCom.Parameters.Add("@currPage", System.Data.SqlDbType.Int).Value = currPage;
                // Current page and page size let the procedure return only that page's rows.
                sqlCom.Parameters.Add("@recordsPerPage", System.Data.SqlDbType.Int).Value = GetRecordsPerPage();
                sqlCom.Parameters.Add("@totalRecords", SqlDbType.Int, 8).Direction = ParameterDirection.Output;

                sqlAdapter = new SqlDataAdapter(sqlCom);
                sqlAdapter.Fill(ds);

                // This is read only after Fill, because SqlClient sets output parameters once the
                // result set has been consumed and the reader closed. The procedure must set it,
                // since a DBNull value cannot be cast to int.
                totalRecords = (int)(sqlCom.Parameters["@totalRecords"].Value);
            }
            catch
            {
                throw;
            }
            finally
            {
                // Runs on success and on failure, so the connection is closed before a rethrown
                // exception reaches the page.
                CloseDbConnection();
            }

            return ds;
        }
    }
}
