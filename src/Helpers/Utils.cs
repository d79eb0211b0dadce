/*
 * Reads an XML attribute's value, returning the given default when the element is null or lacks
 * that attribute.
 */
using System;
using System.Xml.Linq;


namespace BelmeTia.Helpers {
    public static class Utils {

        public static string attr(XElement el, string name, string def = null) {
            if (el == null) {
                return def;
            }
            var at = el.Attribute(name);
            if (at != null)
                return at.Value;
            else
                return def;
        }

    }
}
