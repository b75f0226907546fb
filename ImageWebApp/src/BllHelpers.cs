/*
 * Reads the page size and image root from appSettings, and supplies the fixed image-type choices
 * as "label|value" strings split on commas.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

namespace ImageWebApp
{
    public class BllHelpers
    {
        public const string SK_QUERY_CONDITION = "MY_SESSION_KEY_QUERY_CONDITION";

        /// <summary>
        /// Returns 15 when "recordsPerPage" is missing or not an integer. A parsed zero or negative
        /// value is returned as is.
        /// </summary>
        public static int GetRecordsPerPage()
        {
            string rpp = ConfigurationManager.AppSettings["recordsPerPage"];
            int recordsPerPage;
            if (int.TryParse(rpp, out recordsPerPage))
            {
                return recordsPerPage;
            }

            return 15;
        }

        public static string GetImageRoot()
        {
            return ConfigurationManager.AppSettings["imageRoot"];
        }

        public static List<string> GetImageTypes()
        {
            string types = "全部|ALL,发件联|发件联,签收联|签收联,其它|其它";
            List<string> items = new List<string>();
            string[] texts = types.Split(',');
            foreach (var e in texts)
            {
                items.Add(e);
            }

            return items;
        }
    }
}
