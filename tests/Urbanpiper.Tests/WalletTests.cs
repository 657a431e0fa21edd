/*
 * Tests urbanpiperIntegrationClass's wallet calls against a scripted HTTP listener. Each test
 * queues canned JSON answers, calls Post or RequestOTP directly, and checks the recorded paths,
 * queries and bodies and the fields copied onto RequestBody. The answer queue, the request log,
 * ApiClass.requestParam and urbanpiperIntegrationClass.pd are all static. The tests therefore rely
 * on xUnit running the tests of one class one after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;

namespace Urbanpiper.Tests
{
    // Answers the program's posts on App.config's alertURL in the order queued; the credentials come from the SQL Server stand-in.
    public class WalletTests
    {
        /// <summary>
        /// The listener dequeues one answer per request; a request arriving while the queue is
        /// empty makes Dequeue throw on the listener thread.
        /// </summary>
        static readonly Queue<string> answers = new Queue<string>();
        /// <summary>
        /// Each entry is the path and query, a space, then the request body, the same shape the
        /// assertions build.
        /// </summary>
        static readonly List<string> requests = new List<string>();
        /// <summary>
        /// The query expected for product RayMedi in mobile mode;
        /// CredentialsComeFromTheProductsDatabase checks the same values.
        /// </summary>
        const string RayMediQuery = "?serviceUserId=raymedi-store-17&passCode=rm-8842&rootOrderNo=KABLR204417&transactionMode=mobile&transactionType=amount";

        static WalletTests()
        {
            // Runs once for the class. If UDP 1434 or TCP 8089 is already taken, binding throws,
            // the type initializer fails, and every test fails with it.
            SqlServerStandIn.Start((JObject)JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")))["databases"]);
            HttpListener service = new HttpListener();
            service.Prefixes.Add("http://127.0.0.1:8089/");
            service.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = service.GetContext();
                    // Recorded before answering, so the request is logged even when no answer is
                    // queued.
                    requests.Add(context.Request.Url.PathAndQuery + " " + new StreamReader(context.Request.InputStream).ReadToEnd());
                    byte[] answer = Encoding.UTF8.GetBytes(answers.Dequeue());
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        // A success whose message is empty, so that ParseResponse shows no message box.
        static string Wallet(string amount)
        {
            // totalBalance is fixed and is not the sum of the two amounts, since the tests only
            // check that it is copied.
            return "{\"status\": {\"code\": 200, \"success\": true, \"message\": \"\"}, \"availableAmount\": \"" + amount + "\", \"availablePoints\": \"5.00\", \"totalBalance\": \"9.99\"}";
        }

        static ApiClass Start(string product, string amount, string mode, params string[] answered)
        {
            requests.Clear();
            // The answer queue is not cleared, so answers a test leaves unused are served first to
            // the next test.
            answered.ToList().ForEach(answers.Enqueue);
            // Set before the ApiClass is built, in the same order as Main.
            urbanpiperIntegrationClass.pd = new SQLModel(product);
            // The arguments follow Main's args[1] to args[10]; the third is the amount, and
            // RedeemCapsTheAmountAtTheBalanceAndLeavesTheRestUnpaid shows amountFromPos starts
            // equal to it.
            return new ApiClass(new RequestBody(product, "B7", amount, mode, "9876543210", "6001002003", "4321", "Asha Rao", "PC1", "op1"));
        }

        static string Url(string product, string mode)
        {
            // Nothing is posted here, so no answers are queued.
            return Start(product, "1", mode).getURL("postAmountPointURL", ApiClass.requestParam);
        }

        [Fact]
        public void BalanceCopiesTheWalletFromTheAnswer()
        {
            ApiClass api = Start("RayMedi", "100", "mobile", Wallet("500.00"));
            urbanpiperIntegrationClass.Post(api, "customer", "postAmountPointURL");
            Assert.Equal(new[] { "/wallet/balance" + RayMediQuery + " " + new JSONFormat("customer", api.requestBody).JSONString() }, requests);
            RequestBody body = api.requestBody;
            // The JSON true in the answer arrives as the string "True".
            Assert.Equal(new[] { "500.00", "5.00", "9.99", "True", "" }, new[] { body.availableAmount, body.availablePoints, body.totalBalance, body.status, body.message });
        }

        [Fact]
        public void AddSendsTheOtpOnlyOnceItIsSet()
        {
            ApiClass api = Start("RayMedi", "120.50", "mobile", Wallet("500.00"), Wallet("620.50"));
            string confirmURL = urbanpiperIntegrationClass.RequestOTP(api, "add");
            ApiClass.requestParam.otp = "482913";
            urbanpiperIntegrationClass.Post(api, "full", confirmURL);
            string body = " " + new JSONFormat("full", api.requestBody).JSONString();
            // Both posts carry the same full body, but only the confirmation's query ends with the
            // OTP, which was set after the first post.
            Assert.Equal(new[] { "/wallet/add/otp" + RayMediQuery + body, "/wallet/add" + RayMediQuery + "&otp=482913" + body }, requests);
            Assert.Equal("620.50", api.requestBody.availableAmount);
        }

        [Fact]
        public void RedeemCapsTheAmountAtTheBalanceAndLeavesTheRestUnpaid()
        {
            // Answers are, in order, the balance check (100.00), the OTP request, and the
            // confirmation (0.00). Since 150.00 > 100.00, the amount becomes 100.00 and
            // unpaidBalance 50.00.
            ApiClass api = Start("RayMedi", "150.00", "mobile", Wallet("100.00"), Wallet("100.00"), Wallet("0.00"));
            string confirmURL = urbanpiperIntegrationClass.RequestOTP(api, "redeem");
            ApiClass.requestParam.otp = "482913";
            urbanpiperIntegrationClass.Post(api, "full", confirmURL);
            // Paths are compared with the query string cut off.
            Assert.Equal(new[] { "/wallet/balance", "/wallet/redeem/otp", "/wallet/redeem" }, requests.Select(r => r.Substring(0, r.IndexOf('?'))));
            Assert.Contains("\"amount\": \"100.00\"", requests[2]);
            Assert.Equal(new[] { "100.00", "150.00", "50.00", "0.00" }, new[] { api.requestBody.amount, api.requestBody.amountFromPos, api.requestBody.unpaidBalance, api.requestBody.availableAmount });
        }

        [Fact]
        public void RedeemWithinTheBalanceKeepsTheAmount()
        {
            // Only two answers are needed because RequestOTP stops before the confirmation. With
            // 80 <= 100 there is no cap, and unpaidBalance keeps its starting "0".
            ApiClass api = Start("RayMedi", "80", "mobile", Wallet("100.00"), Wallet("100.00"));
            urbanpiperIntegrationClass.RequestOTP(api, "redeem");
            Assert.Equal(new[] { "80", "0" }, new[] { api.requestBody.amount, api.requestBody.unpaidBalance });
        }

        [Fact]
        public void CredentialsComeFromTheProductsDatabase()
        {
            Assert.Contains("serviceUserId=raymedi-store-17&passCode=rm-8842&rootOrderNo=KABLR204417&", Url("RayMedi", "mobile"));
            Assert.Contains("serviceUserId=rpos7-store-03&passCode=r7-1290&rootOrderNo=MHPUN210932&", Url("RPOS7", "mobile"));
        }

        [Fact]
        public void CardModeReachesTheUrl()
        {
            // Card mode changes only the transactionMode parameter checked here.
            Assert.Contains("&transactionMode=card&", Url("RayMedi", "card"));
        }
    }
}
