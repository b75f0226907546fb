/*
 * Streams an image named by the "fn" query value, taken relative to the configured image root,
 * back as JPEG or PNG bytes. ReturnImage combines the name with the root, refuses paths that
 * resolve outside the root or do not exist, then decodes and re-encodes the picture. Refusals and
 * exceptions are logged through NLog and leave the response without image data.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using NLog;

namespace ImageWebApp
{
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [WebService(Namespace = "http://tempuri.org/")]
    public class ImageHandler : IHttpHandler
    {
        private static NLog.Logger logger = NLog.LogManager.GetLogger("ImageHandler");

        public void ProcessRequest(HttpContext context)
        {
            ReturnImage(context);
        }

        public bool IsReusable
        {
            get
            {
                // Returning false makes ASP.NET use a new handler for each request instead of
                // pooling one.
                return false;
            }
        }

        private static bool IsUnderRoot(string root, string path)
        {
            // An empty root means the current directory. The added trailing separator stops a
            // sibling folder from matching: with root "C:\img", the path "C:\img2\a.jpg" would
            // pass a bare prefix test but fails against "C:\img\". Case is ignored.
            string fullRoot = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
            if (!fullRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullRoot += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
        }

        private void ReturnImage(HttpContext context)
        {
            Image img = null;
            try
            {
                string fileName = context.Request.QueryString["fn"];
                // When "fn" is an absolute path, Path.Combine returns it unchanged, and the root
                // check below rejects it. A missing "fn" throws here and is logged by the catch.
                fileName = Path.Combine(BllHelpers.GetImageRoot(), fileName);

                if (!IsUnderRoot(BllHelpers.GetImageRoot(), fileName))
                {
                    logger.Info("File {0} is outside the image root.", fileName);
                    return;
                }

                if (!File.Exists(fileName))
                {
                    logger.Info("File {0} does not exits.", fileName);
                    return;
                }

                img = Image.FromFile(fileName);
                ImageFormat format = ImageFormat.Png;
                string contenttype = "image/Png";

                string extension = Path.GetExtension(fileName).ToLower();
                // Only ".jpg" is sent as JPEG. ".tif", ".png" and every other extension, including
                // ".jpeg", are re-encoded as PNG.
                switch (extension)
                {
                    case ".jpg":
                        format = ImageFormat.Jpeg;
                        contenttype = "image/Jpeg";
                        break;

                    case ".tif":
                    case ".png":
                    default:
                        break;
                }

                using (var ms = new MemoryStream())
                {
                    img.Save(ms, format);

                    context.Response.ClearContent();
                    context.Response.ContentType = contenttype;
                    context.Response.BinaryWrite(ms.ToArray());
                }
            }
            catch (Exception ex)
            {
                logger.ErrorException("ReturnImage()", ex);
            }
            finally
            {
                if (img != null)
                {
                    img.Dispose();
                }
            }
        }
    }
}
