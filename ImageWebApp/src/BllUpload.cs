/*
 * Records one uploaded scan image as a row in a month-specific table. SaveData opens the inherited
 * connection and inserts the batch, waybill, file name, image type, upload time, station and
 * month. It closes the connection in finally whether or not the insert fails.
 */
namespace ImageWebApp
{
    using System;
    using System.Data.SqlClient;

    /// <summary>
    /// 业务逻辑类：上传
    /// </summary>
    public class BllUpload : BllBase
    {
        /// <summary>
        /// 保存上传的数据
        /// </summary>
        /// <param name="batchNo">批号</param>
        /// <param name="hawb">运单号</param>
        /// <param name="fileName">文件名</param>
        /// <param name="hawbType">运单类型</param>
        /// <param name="stationCode">扫描站点</param>
        public void SaveData(string batchNo, string hawb, string fileName, string hawbType, string stationCode)
        {
            try
            {
                OpenDbConnection();

                // Month runs from 1 to 12 with no zero padding, so an upload in March goes to
                // table ScanImage3 and one in November to ScanImage11. Only the table name is
                // formatted into the text; every value is a parameter.
                string sqlText = string.Format("insert into ScanImage{0} (BatchNo,Awb,FileName,ImageType,UploadDtm,ScanStation,Partition) values (@BatchNo,@Awb,@FileName,@ImageType,@UploadDtm,@ScanStation,@Partition)", DateTime.Now.Month);

                sqlCom = new SqlCommand(sqlText, sqlConn);
                sqlCom.Parameters.Add("@BatchNo", System.Data.SqlDbType.VarChar).Value = batchNo;
                sqlCom.Parameters.Add("@Awb", System.Data.SqlDbType.VarChar).Value = hawb;
                sqlCom.Parameters.Add("@FileName", System.Data.SqlDbType.VarChar).Value = fileName;
                sqlCom.Parameters.Add("@ImageType", System.Data.SqlDbType.VarChar).Value = hawbType;
                sqlCom.Parameters.Add("@UploadDtm", System.Data.SqlDbType.DateTime).Value = DateTime.Now;
                sqlCom.Parameters.Add("@ScanStation", System.Data.SqlDbType.VarChar).Value = stationCode;
                // Partition repeats the month number used as the table suffix, for example 3 for
                // ScanImage3.
                sqlCom.Parameters.Add("@Partition", System.Data.SqlDbType.TinyInt).Value = DateTime.Now.Month;

                // Any exception goes to the caller after finally has closed the connection.
                sqlCom.ExecuteNonQuery();
            }
            catch
            {
                throw;
            }
            finally
            {
                CloseDbConnection();
            }
        }
    }
}
