/*
 * Sends HTTP GET or POST requests and parses the response body as JSON. Any exception, including
 * the WebException raised for error HTTP statuses, is turned into a JObject with one "error" key
 * holding the exception message, so callers always get a value back and never have to catch.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Urbanpiper
{
    class Communication
    {
        public object Get(String uri)
        {
            LogFile.Log("Get");
            object obj = new object();
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            // DeserializeObject<Object> gives a JObject, JArray or plain value
                            // depending on the body; an empty body gives null.
                            obj = JsonConvert.DeserializeObject<Object>(reader.ReadToEnd());

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Same error shape as Post, so ParseResponse treats both alike.
                return new JObject { { "error", ex.Message } };
            }


            return obj;
        }

        public object Post(String uri, string data, string contentType = "application/json", string method = "POST")
        {
            LogFile.Log("Post");
            object obj = new object();
            try
            {
                byte[] dataBytes = Encoding.UTF8.GetBytes(data);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                // Uses the UTF-8 byte count, not the string length, and is set before
                // GetRequestStream opens the body.
                request.ContentLength = dataBytes.Length;
                request.ContentType = contentType;
                request.Method = method;

                using (Stream requestBody = request.GetRequestStream())
                {
                    requestBody.Write(dataBytes, 0, dataBytes.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            obj = JsonConvert.DeserializeObject<Object>(reader.ReadToEnd());

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in building the request, writing the body, reading the reply or parsing
                // the JSON all end here.
                return new JObject { { "error", ex.Message } };
            }
            
            return obj;
        }

       
    }
}
