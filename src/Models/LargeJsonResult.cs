/*
 * JsonResult that allows GET requests and output up to int.MaxValue characters.
 */
using System.Web.Mvc;

namespace FeederAnalysis.Models
{
    public class LargeJsonResult : JsonResult
    {
        public LargeJsonResult()
        {
            MaxJsonLength = int.MaxValue;
            JsonRequestBehavior = JsonRequestBehavior.AllowGet;
        }
    }
}
