using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace BridaVia
{
    /// <summary>
    /// JSON przez JavaScriptSerializer z .NET: płaski obiekt na słownik tekstów i odpowiedzi serwera.
    /// </summary>
    public static class Json
    {
        /// <summary>Płaski obiekt JSON; liczby i wartości logiczne wracają jako tekst.</summary>
        public static Dictionary<string, string> Parse(string json)
        {
            Dictionary<string, object> o = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            if (o == null) throw new FormatException("Oczekiwano obiektu JSON");
            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (KeyValuePair<string, object> kv in o)
            {
                if (kv.Value is bool) d[kv.Key] = (bool)kv.Value ? "true" : "false";
                else d[kv.Key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
            }
            return d;
        }

        public static string Serialize(object value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }
    }
}
