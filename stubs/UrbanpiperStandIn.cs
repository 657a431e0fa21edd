// Stand-in for the Urban Piper wallet service at App.config's alertURL: it checks the store against
// data.json, keeps the wallets of data.json in memory and "sends" each OTP by printing it on its console.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public static class UrbanpiperStandIn
    {
        static readonly Dictionary<string, string> otps = new Dictionary<string, string>();
        static readonly Random random = new Random();

        static void Main()
        {
            JObject data = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")));
            SqlServerStandIn.Start((JObject)data["databases"]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8089/");
            listener.Start();
            Console.WriteLine("SQL Server stand-in on .\\gft, Urban Piper stand-in on http://127.0.0.1:8089/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                JObject answer;
                try
                {
                    answer = Answer(data, request.Url.AbsolutePath, request.QueryString, JObject.Parse(new StreamReader(request.InputStream).ReadToEnd()));
                }
                catch (Exception ex)
                {
                    answer = new JObject { { "error", ex.Message } };
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        static JObject Answer(JObject data, string path, NameValueCollection query, JObject body)
        {
            string[] paths = { "/wallet/balance", "/wallet/add/otp", "/wallet/add", "/wallet/redeem/otp", "/wallet/redeem" };
            if (!paths.Contains(path))
                return new JObject { { "error", "Not found" } };
            if (!data["databases"].Children<JProperty>().Any(db => (string)db.Value["addon_saas_config"][0]["addon_service_user_id"] == query["serviceUserId"]
                && (string)db.Value["addon_saas_config"][0]["addon_passcode"] == query["passCode"]
                && ((string)db.Value["med_shop_mast"][0]["MSM_RAD_LIC_NO"]).Replace("-", "") == query["rootOrderNo"]))
                return new JObject { { "error", "Invalid service user" } };
            JToken customer = body["customer"];
            JToken wallet = query["transactionMode"] == "card"
                ? data["wallets"].FirstOrDefault(w => (string)w["cardNo"] == (string)customer["cardNo"] && (string)w["pin"] == (string)customer["pin"])
                : data["wallets"].FirstOrDefault(w => (string)w["mobile"] == (string)customer["mobile"]);
            if (wallet == null)
                return new JObject { { "error", "Customer not found" } };
            string message = "Amount & Points retrieved successfully";
            bool add = path.StartsWith("/wallet/add");
            string key = wallet["mobile"] + (add ? " add" : " redeem");
            if (path.EndsWith("/otp"))
            {
                otps[key] = random.Next(1000000).ToString("D6");
                Console.WriteLine("OTP for " + wallet["mobile"] + ": " + otps[key]);
                message = "OTP sent to the registered mobile number";
            }
            else if (path != "/wallet/balance")
            {
                if (!otps.TryGetValue(key, out string sent) || sent != query["otp"])
                    return new JObject { { "error", "Invalid OTP" } };
                otps.Remove(key);
                if (!decimal.TryParse((string)body["amount"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount) || amount <= 0)
                    return new JObject { { "error", "Invalid amount" } };
                if (!add && amount > (decimal)wallet["amount"])
                    return new JObject { { "error", "Insufficient balance" } };
                wallet["amount"] = (decimal)wallet["amount"] + (add ? amount : -amount);
                message = add ? "Amount added successfully" : "Amount redeemed successfully";
            }
            return new JObject
            {
                { "status", new JObject { { "code", 200 }, { "success", true }, { "message", message } } },
                { "availableAmount", ((decimal)wallet["amount"]).ToString("0.00", CultureInfo.InvariantCulture) },
                { "availablePoints", ((decimal)wallet["points"]).ToString("0.00", CultureInfo.InvariantCulture) },
                { "totalBalance", ((decimal)wallet["amount"] + (decimal)wallet["points"]).ToString("0.00", CultureInfo.InvariantCulture) }
            };
        }
    }
}
