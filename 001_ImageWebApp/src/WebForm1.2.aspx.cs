using System.Drawing;
using System.Drawing.Imaging;

namespace ImageWebApp
{
    public class ImageHelper
    {
        /// <summary>  
        /// 截取图片  
        /// </summary>  
        /// <param name="sFromFilePath">图片源地址</param>  
        /// <param name="width">宽度</param>  
        /// <param name="height">高度</param>  
        /// <param name="spaceX">左边偏离位置</param>  
        /// <param name="spaceY">上边偏离位置</param>  
        public static Image CaptureImage(string sFromFilePath, int width, int height, int spaceX, int spaceY)
        {
            Image pFrom = Image.FromFile(sFromFilePath);
            // 计算偏移量  
            int xflag = 0;
            int yflag = 0;
            int x = pFrom.Width - width;
            int y = pFrom.Height - height;
            if (x > 0)
            {
                xflag = x > spaceX ? spaceX : x;
            }
            else
            {
                width = pFrom.Width;
            }
            if (y > 0)
            {
                yflag = y > spaceY ? spaceY : y;
            }
            else
            {
                height = pFrom.Height;
            }
            // 开始截取  
            Bitmap bitmap = new Bitmap(width, height);
            Graphics g = Graphics.FromImage(bitmap);
            g.DrawImage(pFrom, new Rectangle(0, 0, width, height), xflag, yflag, width, height, GraphicsUnit.Pixel);

            Image backImage = Image.FromHbitmap(bitmap.GetHbitmap());
            //释放资源
            bitmap.Dispose();
            g.Dispose();
            pFrom.Dispose();
            return backImage;
        }
    }
}
