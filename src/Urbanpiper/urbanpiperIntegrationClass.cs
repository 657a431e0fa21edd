/*
 * Runs one wallet operation named by the first argument and always ends by printing the request
 * body as JSON on standard output. A balance query is a single post. Add and redeem first ask the
 * service to send an OTP, read the OTP from a modal dialog, then post the confirmation to the URL
 * setting that RequestOTP returned. Each post goes through Post, which copies the answer's balance
 * and status onto the shared RequestBody.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Urbanpiper
{
    class urbanpiperIntegrationClass
    {
        /// <summary>
        /// Main assigns this before building ApiClass, and the tests do the same before each
        /// ApiClass they create.
        /// </summary>
        public static SQLModel pd;

        /// <summary>
        /// Runs Main on a single-threaded apartment, which the Windows Forms dialog in AskOTP
        /// needs.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            pd = new SQLModel(args[1]);
            // Needs at least eleven arguments, or indexing throws; args[1] goes both to SQLModel
            // and to RequestBody.
            RequestBody requestBody = new RequestBody(args[1], args[2], args[3], args[4], args[5], args[6], args[7], args[8], args[9], args[10]);
            ApiClass api = new ApiClass(requestBody);
            if (args[0] == "balance")
            {
                Post(api, "customer", "postAmountPointURL");
            }
            else if (args[0] == "add" || args[0] == "redeem")
            {
                string confirmURL = RequestOTP(api, args[0]);
                ApiClass.requestParam.otp = AskOTP();
                Post(api, "full", confirmURL);
            }
            // Also reached for an unrecognised operation, which prints the body with nothing
            // posted.
            Console.WriteLine(JsonConvert.SerializeObject(requestBody));
        }

        public static void Post(ApiClass api, string type, string apiBaseURL)
        {
            JObject answer = (JObject)api.postRequest(new JSONFormat(type, api.requestBody).JSONString(), apiBaseURL);
            RequestBody body = api.requestBody;
            body.availableAmount = (string)answer["availableAmount"];
            body.availablePoints = (string)answer["availablePoints"];
            body.totalBalance = (string)answer["totalBalance"];
            // A JSON boolean cast to string gives "True" or "False". A missing top-level field
            // above leaves null, but an answer with no status object throws here.
            body.status = (string)answer["status"]["success"];
            body.message = (string)answer["status"]["message"];
        }

        // Sends the customer the OTP for the operation; returns the setting of the URL that the OTP confirms.
        public static string RequestOTP(ApiClass api, string operation)
        {
            if (operation == "add")
            {
                Post(api, "full", "postAmountOTPURL");
                return "postAddAmountURL";
            }
            Post(api, "customer", "postAmountPointURL");
            RequestBody body = api.requestBody;
            // Example: an amount of 150.00 against 100.00 available becomes 100.00, and
            // unpaidBalance is 150.00 - 100.00 = 50.00. amountFromPos is left unchanged.
            if (decimal.Parse(body.amount) > decimal.Parse(body.availableAmount))
            {
                body.amount = body.availableAmount;
                body.unpaidBalance = (decimal.Parse(body.amountFromPos) - decimal.Parse(body.amount)).ToString();
            }
            // Both the OTP request and the later confirmation carry the capped amount.
            Post(api, "full", "postRedeemOTPURL");
            return "postRedeemAmtURL";
        }

        static string AskOTP()
        {
            Form form = new Form { Text = "Urban Piper", Width = 280, Height = 150, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen };
            TextBox otp = new TextBox { Left = 12, Top = 36, Width = 240 };
            Button ok = new Button { Text = "OK", Left = 177, Top = 70, DialogResult = DialogResult.OK };
            form.Controls.AddRange(new Control[] { new Label { Text = "Enter the OTP sent to the customer", Left = 12, Top = 12, Width = 240 }, otp, ok });
            form.AcceptButton = ok;
            // Blocks until the dialog closes, and the text is returned however it closed, so
            // closing the window yields whatever was typed, possibly empty.
            form.ShowDialog();
            return otp.Text;
        }
    }
}
