/*
 * Sends JSON requests to the broker and turns each reply into a Response, so callers get an object
 * back instead of an exception. Post adds a bearer token when one is given and reads the reply
 * body for error statuses as well as for success. Response then offers lookups that fall back to
 * empty, false or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace SydeVex
{
    /// <summary>
    /// Client of the SydeVex broker: POSTs a JSON body and reads the JSON
    /// object it answers, whatever the HTTP status.
    /// </summary>
    public static class Broker
    {
        public static string BrokerUrl = Environment.GetEnvironmentVariable("SYDEVEX_BROKER") ?? "https://portal.example";

        public class Response
        {
            public int Status;   // 0 when the server could not be reached
            public Dictionary<string, object> Json = new Dictionary<string, object>();

            public string Str(string key) { object v; return Json.TryGetValue(key, out v) && v != null ? v.ToString() : ""; }
            /// <summary>
            /// True only for a JSON boolean true; a string such as "true" gives false.
            /// </summary>
            public bool Bool(string key) { object v; return Json.TryGetValue(key, out v) && v is bool && (bool)v; }
            public Dictionary<string, object> Obj(string key) { object v; Json.TryGetValue(key, out v); return v as Dictionary<string, object>; }
        }

        public static Response Post(string url, Dictionary<string, object> body, string token)
        {
            var r = new Response();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json";
                if (!string.IsNullOrEmpty(token)) req.Headers["Authorization"] = "Bearer " + token;
                var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                HttpWebResponse resp;
                // GetResponse throws on 4xx and 5xx statuses. The filter takes the error reply so
                // its status and JSON body are still read. A failure with no reply at all falls to
                // the outer catch and leaves Status at 0.
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException e) when (e.Response != null) { resp = (HttpWebResponse)e.Response; }
                using (resp)
                using (var rd = new StreamReader(resp.GetResponseStream()))
                {
                    // Set before parsing, so a reply whose body isn't JSON keeps its status. Json
                    // stays empty then, and also for JSON that isn't an object, such as an array.
                    r.Status = (int)resp.StatusCode;
                    r.Json = new JavaScriptSerializer().DeserializeObject(rd.ReadToEnd()) as Dictionary<string, object> ?? r.Json;
                }
            }
            catch (Exception) { }   // unreachable, or a reply that isn't JSON: MainForm warns on what is left
            return r;
        }
    }
}
