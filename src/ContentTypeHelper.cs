/*
 * Maps a file name to its MIME type through System.Web's MimeMapping and declares a marker
 * attribute for classes.
 */
using System;
using System.Web;

namespace DevExpress.ExpressApp.DataService {
    public static class ContentTypeHelper {
        public static string GetContentType(string fileName) {
            return MimeMapping.GetMimeMapping(fileName);
        }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public class DisableInDataServiceAttribute : Attribute { }
}
