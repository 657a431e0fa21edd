/*
 * Sends loyalty requests to a remote HTTP service and shows the replies to the user in message
 * boxes. The constructor loads the account credentials and the shop number from the database into
 * the static requestParam. postRequest asks getURL for the address, built from App.config settings
 * plus a query string, sends the JSON body through Communication.Post, and passes the reply to
 * ParseResponse. Failures are logged through setErrorValue, which ends the process. JSONFormat
 * builds the JSON body from a RequestBody.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Configuration;
using System.Reflection;
using System.IO;
using System.Windows.Forms;

namespace Urbanpiper
{
    class ApiClass
    {
        Communication comm;
        /// <summary>
        /// Static, so every instance shares it, and each new ApiClass replaces it with freshly
        /// fetched values.
        /// </summary>
        public static RequestParams requestParam;
        public RequestBody requestBody;

        public ApiClass(RequestBody requestBody)
        {
            try
            {
                comm = new Communication();
                this.requestBody = requestBody;
                // FetchParamValues builds a new RequestParams and does not read the argument it is
                // given.
                requestParam = FetchParamValues(ApiClass.requestParam);
                // Overrides the "mobile" default set in FetchParamValues with the mode the caller
                // passed in.
                requestParam.transMode = this.requestBody.transactionMode;
            }
            catch (Exception ex)
            {
                // setErrorValue terminates the process, so a failed construction never returns to
                // the caller.
                setErrorValue("100", ex.Message);
            }

            return;
        }

        /// <summary>
        /// requestBody is the JSON text to send, and apiBaseURL is an App.config key that getURL
        /// turns into an address; the constructor must have run first so that requestParam and
        /// this.requestBody are set.
        /// </summary>
        public object postRequest(String requestBody, string apiBaseURL)
        {
            object resultObj = null;
            try
            {
                string url = getURL(apiBaseURL, requestParam);
                // Logged through MaskSecrets so the passCode and otp values are replaced by *** in
                // log.txt.
                LogFile.Log("postRequest " + MaskSecrets(url));               
                resultObj = comm.Post(url, requestBody, "application/json", "POST");
                LogFile.Log("postRequest " + resultObj.ToString());
                // ParseResponse returns null for a null reply or an error reply, after it has
                // shown a message box.
                resultObj = ParseResponse(resultObj);
                if (resultObj == null)
                {
                    // Exits with code 0 once the user has seen the error message, so the caller
                    // only ever gets a reply object back.
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                setErrorValue("101", ex.Message);
            }
            return resultObj;
        }



        /// <summary>
        /// request is an App.config key name, not a URL; the five known keys give alertURL + that
        /// key's value + the query string, and any other key gives "".
        /// </summary>
        public string getURL(string request, RequestParams requestParam)
        {
            try
            {
                LogFile.Log("getURL");
                string url = "";
                // Reads App.config from the folder of the running assembly, not from the current
                // directory; a missing key makes .Value throw, which ends in setErrorValue.
                ConfigurationFileMap configMap = new ConfigurationFileMap(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\App.config");
                Configuration config = ConfigurationManager.OpenMappedMachineConfiguration(configMap);
                string alertURL = config.AppSettings.Settings["alertURL"].Value;
                LogFile.Log("getURL " + alertURL);

                // No separator is added between the configured path and this text, so each
                // configured path must end where the query string begins, e.g. alertURL "A", path
                // "P?" gives "AP?serviceUserId=…&passCode=…".
                string cmdParameters = "serviceUserId=" + requestParam.serviceUserId + "&passCode=" + requestParam.passCode + "&rootOrderNo=" + requestParam.rootOrderNo + "&transactionMode=" + requestBody.transactionMode + "&transactionType=" + requestParam.transType;
                // otp is never set in this file, so the parameter is added only when a caller has
                // assigned it.
                if (requestParam.otp != null)
                {
                    cmdParameters = cmdParameters + "&otp=" + requestParam.otp;
                }
                LogFile.Log("getURL " + MaskSecrets(cmdParameters));
                switch (request)
                {
                    case "postAmountOTPURL":
                        url = config.AppSettings.Settings[request].Value;
                        return alertURL + url + cmdParameters;
                    case "postAddAmountURL":
                        url = config.AppSettings.Settings[request].Value;
                        return alertURL + url + cmdParameters;
                    case "postRedeemOTPURL":
                        url = config.AppSettings.Settings[request].Value;
                        return alertURL + url + cmdParameters;
                    case "postRedeemAmtURL":
                        url = config.AppSettings.Settings[request].Value;
                        return alertURL + url + cmdParameters;
                    case "postAmountPointURL":
                        url = config.AppSettings.Settings[request].Value;
                        return alertURL + url + cmdParameters;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                setErrorValue("102", ex.Message);
            }
            // Reached for unknown keys; postRequest would then post to an empty address, and the
            // request fails into an error reply.
            return "";
        }

        private static string MaskSecrets(string text)
        {
            if (text == null)
                return "";
            // Example: "serviceUserId=u&passCode=abc&otp=12" becomes
            // "serviceUserId=u&passCode=***&otp=***".
            return Regex.Replace(text, "(passCode|otp)=[^&]*", "$1=***");
        }

        /// <summary>
        /// Logs only the message and exits with code 0, so no caller runs past this call.
        /// </summary>
        public void setErrorValue(string code, string message)
        {
            LogFile.Log(message);
            Environment.Exit(0);
        }

        public RequestParams FetchParamValues(RequestParams requestParam)
        {
            try
            {
                LogFile.Log("FetchParamValues");
                requestParam = new RequestParams();
                requestParam.serviceUserId = urbanpiperIntegrationClass.pd.fetchData("select TOP 1 addon_service_user_id from addon_saas_config where addon_prod_code = 533", "base");
                requestParam.passCode = urbanpiperIntegrationClass.pd.fetchData("select TOP 1 addon_passcode from addon_saas_config where addon_prod_code = 533", "base");
                // Hyphens are stripped, e.g. "AB-12-3" becomes "AB123"; fetchData returns "" when
                // no row is found, so Replace still gets a string.
                requestParam.rootOrderNo = urbanpiperIntegrationClass.pd.fetchData("select MSM_RAD_LIC_NO from med_shop_mast where msm_default = 1", "base").Replace("-", "");
                requestParam.transMode = "mobile";
                // transType is fixed to "amount" and is sent as transactionType in every URL.
                requestParam.transType = "amount";
            }
            catch (Exception ex)
            {
                setErrorValue("103", ex.Message);
            }
            return requestParam;

        }

        /// <summary>
        /// Returns the reply when it has a status object, whether it succeeded or not, and null
        /// when the reply is missing or contains "error".
        /// </summary>
        public object ParseResponse(object response)
        {
            try
            {
                LogFile.Log("ParseResponse");
                if (response != null)
                {
                    // Replies from Communication are JObjects for JSON objects; a JSON array would
                    // make this cast throw, which leads to setErrorValue.
                    JObject jObjResult = (JObject)response;
                    // Tests the whole JSON text, so the substring "error" anywhere in a key or
                    // value takes this branch.
                    if (response.ToString().Contains("error"))
                    {
                        MessageBox.Show(jObjResult["error"].ToString(), "Urban Piper", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        JToken jstatus = jObjResult["status"];
                        if (jstatus == null)
                        {
                            // A reply without "status" shows its "message" and ends the process
                            // here.
                            MessageBox.Show(jObjResult["message"].ToString(), "Urban Piper", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            Environment.Exit(0);
                            return response;
                        }
                        string statuscode = jstatus["code"].ToString();
                        string message = jstatus["message"].ToString();
                        string success = jstatus["success"].ToString();
                        // success is a JSON boolean, whose ToString gives "True" and not "true".
                        if (statuscode == "200" && success == "True")
                        {
                            // The routine balance-lookup message is not shown, and neither is an
                            // empty message.
                            if (!message.Contains("Amount & Points retrieved successfully") && message != "")
                                MessageBox.Show(message, "Urban Piper", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return response;
                        }
                        else
                        {
                            return response;
                        }

                    }
                }
                else
                {
                    // Communication.Post returns null for an empty body, which lands here.
                    MessageBox.Show("Could not connect to server.", "Urban Piper", MessageBoxButtons.OK, MessageBoxIcon.Information);

                }
            }
            catch (Exception ex)
            {
                setErrorValue("104", ex.Message);
            }
            return null;

        }



    }

    /// <summary>
    /// Filled by FetchParamValues and read by getURL to build the query string.
    /// </summary>
    public class RequestParams
    {
        public string id { get; set; }
        public string serviceUserId { get; set; }
        public string passCode { get; set; }
        public string rootOrderNo { get; set; }
        public string transMode { get; set; }
        public string transType { get; set; }
        public string otp { get; set; }
    }

    /// <summary>
    /// Builds the request JSON: a customer object (mobile, cardNo, pin, name) nested under request.
    /// </summary>
    public class JSONFormat
    {
        public JObject customer { get; set; }
        public JObject request { get; set; }

        public JSONFormat(String type, RequestBody requestBody)
        {
            LogFile.Log("JSONFormat");
            customer = new JObject();
            request = new JObject();
            customer["mobile"] = requestBody.mobileNumber;
            customer["cardNo"] = requestBody.cardNo;
            customer["pin"] = requestBody.pin;
            customer["name"] = requestBody.custName;
            request["customer"] = customer;

            // Only "full" adds the bill fields; any other type sends the customer block alone.
            if (type == "full")
            {
                request["billId"] = requestBody.billId;
                request["amount"] = requestBody.amount;
                request["machineName"] = requestBody.machineName;
                request["operatorName"] = requestBody.operatorName;
            }

        }

        public String JSONString()
        {
            // JObject.ToString gives indented JSON, and that text is what postRequest sends.
            return request.ToString();
        }


    }

}
