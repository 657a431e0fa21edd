/*
 * Holds one transaction's input values, which ApiClass and JSONFormat read.
 */
using Newtonsoft.Json.Linq;

namespace Urbanpiper
{
    public class RequestBody
    {
        public string productname { get; set;}
        public string billId { get; set;}
        public string amount { get; set;}
        public string amountFromPos { get; set; }
        public string transactionMode { get; set;}
        public string mobileNumber { get; set;}
        public string cardNo { get; set;}
        public string pin { get; set;}
        public string custName { get; set;}
        public string availablePoints { get; set;}
        public string availableAmount { get; set;}
        public string totalBalance { get; set; }
        public string machineName { get; set;}
        public string operatorName { get; set;}
        public string unpaidBalance { get; set; }
        public string message { get; set; }
        public string status { get; set; }
        /// <summary>
        /// amountFromPos keeps its own copy of the starting amount, and unpaidBalance starts at
        /// "0"; the points, balance, message and status fields stay null.
        /// </summary>
        public RequestBody(string prdName, string billId, string amt, string transactionMode, string mobNo, string cardNo, string pin, string name, string macName, string oprName)
        {
            this.productname = prdName;
            this.billId = billId;
            this.amount = amt;
            this.amountFromPos = this.amount;
            this.transactionMode = transactionMode;
            this.mobileNumber = mobNo;
            this.cardNo = cardNo;
            this.pin = pin;
            this.custName = name;
            this.machineName = macName;
            this.operatorName = oprName;
            this.unpaidBalance = "0";
        }
    }
}
