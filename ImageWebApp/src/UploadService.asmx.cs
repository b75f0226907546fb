/*
 * Accepts an uploaded file as bytes plus an underscore-separated name, stores it under the image
 * root and passes the parsed details to BllUpload.SaveData. UploadSmallFile turns the underscores
 * into folder separators, and myGetUsefulValue splits that name and sets the station, batch, type
 * and tracking-number fields. The file is then written and those fields are handed over, so the
 * parsing must run before the save. Errors return to the caller as a "SERVER ERROR[...]" string
 * and are appended to a daily log under LOG in the image root.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.IO;

namespace ImageWebApp
{
    [WebService(Namespace = "http://microsoft.com/webservices/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class UploadService : System.Web.Services.WebService
    {
        private string m_strStationCode;
        private string m_strBatchNo;
        private string m_strHawbType;
        private string m_strHawb;

        [WebMethod]
        public string UploadSmallFile(byte[] pInputByte, string strRemoteFullName)
        {
            // Stays "NULL" when pInputByte is null, because reading Length throws first and the
            // outer catch reports it.
            string strInputByteLen = "NULL";
            try
            {
                strInputByteLen = pInputByte.Length.ToString();
                // 文件长度>0,保存上传文件
                strRemoteFullName = strRemoteFullName.Replace('_', '\\');
                strRemoteFullName = myGetUsefulValue(strRemoteFullName);
                try
                {
                    // oldname keeps the rebuilt path without the image root, and that relative
                    // path is what SaveData receives.
                    var oldname = strRemoteFullName;
                    strRemoteFullName = Path.Combine(BllHelpers.GetImageRoot(), strRemoteFullName);
                    // Rejects names whose resolved full path leaves the image root, such as ones
                    // containing ".." segments.
                    if (!myIsUnderRoot(BllHelpers.GetImageRoot(), strRemoteFullName))
                    {
                        throw new ArgumentException("Invalid file name.");
                    }
                    myCreateDirectory(strRemoteFullName);
                    using (FileStream oFS = File.Create(strRemoteFullName))
                    {
                        oFS.Write(pInputByte, 0, pInputByte.Length);
                    }
                    BllUpload oUploadBll = new BllUpload();
                    oUploadBll.SaveData(m_strBatchNo, m_strHawb, oldname, m_strHawbType, m_strStationCode);
                }
                catch (Exception err)
                {
                    myWriteToLog(err.Message);
                    return string.Format("SERVER ERROR[{0}][{1}]", strRemoteFullName, err.Message);
                }
            }
            catch (Exception err)
            {
                myWriteToLog(err.Message);
                return string.Format("SERVER ERROR[{0}][{1}][{2}]", strRemoteFullName, strInputByteLen, err.Message);
            }
            return "OK";
        }

        [WebMethod]
        public string TestFunc(string str)
        {
            // Writes the given text to the web-service log and returns "OK" or the exception
            // message from the write.
            return myWriteToLog(str);
        }

        //返回文件存放的子路径
        private string myGetUsefulValue(string strFileName)
        {
            string strSplit = "\\";
            // Needs at least six segments. Fewer throws IndexOutOfRangeException, which the outer
            // catch in UploadSmallFile reports, and segments after the sixth are ignored.
            string[] strTemp =strFileName.Split(strSplit.ToCharArray());

            //路径解析出来的依次是->
            //strTemp[0]基本路径（\机构\运单号.扩展名）
            //strTemp[1]站点
            //strTemp[2]批次
            //strTemp[3]作废索引
            //strTemp[4]文件类型
            //strTemp[5]文件名
            string strTemp1 = strTemp[0];  //根路径
            m_strStationCode = strTemp[1]; //站点
            m_strBatchNo = strTemp[2];     //批次
            var strHawbCancelIndex = strTemp[3];
            string strPicType = strTemp[4];//文件类型
            string strFileName1 = strTemp[5];//文件名

            // A type code other than these six leaves m_strHawbType as it was.
            switch (strPicType)
            {
                case "B":
                case "1":
                    m_strHawbType = "发件联";
                    break;
                case "Y":
                case "2":
                    m_strHawbType = "签收联";
                    break;
                case "O":
                case "3":
                    m_strHawbType = "其它";
                    break;
            }

            var ext = Path.GetExtension(strFileName1);
            // Upper-cases the name and removes every occurrence of the upper-cased extension, so
            // "123.jpg" gives "123".
            m_strHawb = strFileName1.ToUpper().Replace(ext.ToUpper(), "");
            // For segments [ROOT, ST, B1, 0, B, 123.jpg] the result is "ROOT\ST\B1\123_B.jpg".
            // With type "O" and cancel index 2 the file becomes "123_O_2.jpg", so only that type
            // keeps the cancel index, and the fourth and fifth segments never become folders.
            if (strTemp[4] == "O" || strTemp[4] == "3")
            {
                strFileName1 = string.Format("{0}_{1}_{2}{3}", m_strHawb, strTemp[4], strHawbCancelIndex, ext); //附加的运单号等去掉
            }
            else
            {
                strFileName1 = string.Format("{0}_{1}{2}", m_strHawb, strTemp[4], ext);
            }

            return string.Format("{0}\\{1}\\{2}\\{3}", strTemp1, m_strStationCode, m_strBatchNo, strFileName1);
        }

        private string myWriteToLog(string strMessage)
        {
            // Log path is LOG\WS_yyyyMMdd.log under the image root. Its folder is created first if
            // missing.
            string fileName = Path.Combine(BllHelpers.GetImageRoot(), string.Format("LOG\\WS_{0}.log", DateTime.Now.ToString("yyyyMMdd")));
            try
            {
                myCreateDirectory(fileName);

                strMessage = string.Format("{0} {1}\r\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), strMessage);
                using (var oFS = new System.IO.FileStream(fileName, System.IO.FileMode.Append))
                {
                    var pTextArray = System.Text.Encoding.Default.GetBytes(strMessage);
                    oFS.Write(pTextArray, 0, pTextArray.Length);
                }
            }
            catch (Exception err)
            {
                return err.Message;
            }
            return "OK";
        }

        private static bool myIsUnderRoot(string strRoot, string strPath)
        {
            string strFullRoot = Path.GetFullPath(string.IsNullOrEmpty(strRoot) ? "." : strRoot);
            if (!strFullRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                strFullRoot += Path.DirectorySeparatorChar;
            }
            string strFullPath = Path.GetFullPath(strPath);
            return strFullPath.StartsWith(strFullRoot, StringComparison.OrdinalIgnoreCase);
        }

        private void myCreateDirectory(string strFileName)
        {
            // 如果没有文件夹,则创建文件夹
            string strDirectoryName = System.IO.Path.GetDirectoryName(strFileName);
            if (!System.IO.Directory.Exists(strDirectoryName))
            {
                System.IO.Directory.CreateDirectory(strDirectoryName);
            }
        }
    }
}
