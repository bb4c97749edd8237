/*
 * Receives lead records by HTTP POST, checks a few mandatory fields and passes the lead to one of
 * two SQL Server stored procedures. It replies with a JSON status and description. PostLead first
 * resolves a service id from the channel code through FetchChannelCodeServiceId, which appends to
 * the same per-request log text by ref. It then builds positional @p parameters in a fixed order
 * that both procedures receive. A per-request GUID tags every log line, and the gathered log text
 * is handed to Writelog once, in the finally block.
 */
using AutoUploadAPI.DAL;
using AutoUploadAPI.Models;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;

namespace AutoUploadAPI.Controllers
{
    public class LeadPushController : ApiController
    {
        /// <summary>
        /// Returns a fixed text so a caller can check that the service answers, without touching
        /// the database.
        /// </summary>
        [HttpGet]
        public string Get()
        {
            return "API is working";
        }

        [HttpPost]
        public HttpResponseMessage PostLead(LeadRequestModel leadRequestModel)
        {
            string logFileName = "PostLeadLogs";
            string strResponse = string.Empty;
            // The GUID tags each log line of this request and also goes to the procedures as
            // unique_request_id.
            string uniqueidstr = System.Guid.NewGuid().ToString();
            string strLog = String.Format("{0}\t -------------Message[ {1}], New Request Received! Started. ------------\r\n", String.Format("{0:hh:mm:ss:fff tt}[{1}]", DateTime.Now, uniqueidstr), uniqueidstr);
            LeadResponseModel leadResponseModel = new LeadResponseModel();
            // A missing or empty setting falls back to "0". The value is parsed later inside the
            // try, so a non-numeric setting ends as an Error response rather than escaping the
            // method.
            var delayIntervalInMinutes = string.IsNullOrEmpty(ConfigurationManager.AppSettings["DelayIntervalInMinutes"]) ? "0" : ConfigurationManager.AppSettings["DelayIntervalInMinutes"];

            // The HTTP status stays 200 on every path through this method, including rejections
            // and caught exceptions; callers must read the status field of the body.
            var response = this.Request.CreateResponse(HttpStatusCode.OK);
            try
            {
                // Array order is the procedure argument order: index 0 becomes @p0 and so on up to
                // @p13. Three entries are assignments that also write serviceId, unique_request_id
                // and delay_interval_in_minutes onto the model, so values the client sent for
                // those are replaced. Delay example: "-5" gives "0", and "10" stays "10".
                string[] keyParms = {
                    leadRequestModel.serviceId = FetchChannelCodeServiceId(leadRequestModel.channelcode,ref uniqueidstr,ref strLog),
                    leadRequestModel.name ?? "",
                    leadRequestModel.phone_number ?? "",
                    leadRequestModel.email_id ?? "",
                    leadRequestModel.lead_score ?? "",
                    leadRequestModel.unique_id ?? "",
                    leadRequestModel.age ?? "",
                    leadRequestModel.occupation ?? "",
                    leadRequestModel.education ?? "",
                    leadRequestModel.marital_status ?? "",
                    leadRequestModel.household_income ?? "",
                    leadRequestModel.unique_request_id = uniqueidstr,
                    leadRequestModel.delay_interval_in_minutes =Convert.ToInt32(delayIntervalInMinutes) <0?"0": delayIntervalInMinutes,
                    leadRequestModel.channelcode ?? ""
                };

                StringBuilder keyParmString = new StringBuilder();
                StringBuilder keyParmNames = new StringBuilder();
                // Holds flat name/value pairs in the layout SqlDB.SetParameters reads: 14 values
                // fill 28 slots, as ["@p0", serviceId, "@p1", name, ...].
                object[] sqlParms = new object[keyParms.Length * 2];

                // The quoted, comma-joined text only goes into the log; the SQL itself uses the @p
                // placeholders.
                foreach (string keyval in keyParms)
                {
                    keyParmString.Append("'" + keyval + "',");
                }
                for (int index = 0; index < keyParms.Length; index++)
                {
                    keyParmNames.Append("@p" + index + ",");
                    sqlParms[index * 2] = "@p" + index;
                    sqlParms[index * 2 + 1] = keyParms[index] ?? "";
                }
                var keyparms = keyParmString.ToString();
                keyparms = keyparms.TrimEnd(',');
                // Yields "@p0,@p1,...,@p13", which is appended after EXEC so SQL Server binds the
                // arguments by position.
                var keyparmNames = keyParmNames.ToString().TrimEnd(',');

                strLog += String.Format("{0:hh:mm:ss:fff tt}[{1}]", DateTime.Now, uniqueidstr) + String.Format("\tAPI Parameters : {0}\r\n", keyparms);

                // A null phone_number throws here and ends in the catch as Error. The other mandatory
                // fields are rejected when null or empty.
                if (leadRequestModel.phone_number.Length < 10 || string.IsNullOrEmpty(leadRequestModel.name) || string.IsNullOrEmpty(leadRequestModel.lead_score) || string.IsNullOrEmpty(leadRequestModel.unique_id) || string.IsNullOrEmpty(leadRequestModel.email_id))
                {
                    strLog += String.Format("{0:hh:mm:ss:fff tt}[{1}]", DateTime.Now, uniqueidstr) + String.Format("\tInvalid Phone Number : {0}, Lead Rejected! \r\n", leadRequestModel.phone_number);
                    // Rejected leads are still stored, with the same fourteen arguments an
                    // accepted lead gets.
                    string sq = "EXEC max_insert_rejected_lead " + keyparmNames;
                    strLog += String.Format("{0:hh:mm:ss:fff tt}[{1}]", DateTime.Now, uniqueidstr) + String.Format("\tCalling Procedure : {0}\r\n", sq);

                    object id = SqlDB.ExecuteScalar(sq, sqlParms);

                    // A null scalar converts to 0, so a procedure that returns no value falls to
                    // the Error branch.
                    if (Convert.ToInt32(id) > 0)
                    {
                        leadResponseModel.status = "Failed";
                        // The phone length is checked again to pick the message, so a short phone
                        // number takes precedence over other missing fields.
                        if (leadRequestModel.phone_number.Length < 10)
                        {
                            leadResponseModel.description = string.Format("Invalid Phone Number : {0}, Lead Rejected!", leadRequestModel.phone_number);
                        }
                        else
                        {
                            leadResponseModel.description = "Please provide mandatory parameters i.e. phone,name,score,email,uniqueid.\tLead Rejected";
                        }
                        strLog += String.Format("{0:hh:mm:ss:fff tt}[{1}]", DateTime.Now, uniqueidstr) + String.Format("\tLead Rejected Id : {0} \r\n", id);
                        strResponse = JsonConvert.SerializeObject(leadResponseModel, Formatting.Indented);
                    }
                    else
                    {
                        strLog += String.Format("{0:hh:mm:ss:fff tt}[{1}]", DateTime.Now, uniqueidstr) + String.Format("\tAn error has occured,no rejected Lead Inserted : {0} \r\n", id);
                        leadResponseModel.status = "Error";
                        leadResponseModel.description = "An error has occured.";
                        strResponse = JsonConvert.SerializeObject(leadResponseModel, Formatting.Indented);
                    }
                }
                else
                {
                    string sq = "EXEC MAX_LEADIMPORT_UTILITY " + keyparmNames;
                    strLog += String.Format("{0:hh:mm:ss:fff tt}[{1}]", DateTime.Now, uniqueidstr) + String.Format("\tCalling Procedure : {0}\r\n", sq);
                    object id = SqlDB.ExecuteScalar(sq, sqlParms);
                    // A positive id means the import procedure reported a lead id, which is echoed
                    // in the description.
                    if (Convert.ToInt32(id) > 0)
                    {
                        strLog += String.Format("{0:hh:mm:ss:fff tt}[{1}]", DateTime.Now, uniqueidstr) + String.Format("\tLead Id : {0} \r\n", id);
                        leadResponseModel.status = "Success";
                        leadResponseModel.description = string.Format("Lead Id:{0}", id);
                        strResponse = JsonConvert.SerializeObject(leadResponseModel, Formatting.Indented);
                    }
                    else
                    {
                        strLog += String.Format("{0:hh:mm:ss:fff tt}[{1}]", DateTime.Now, uniqueidstr) + String.Format("\tNo Lead Inserted or Updated : {0} \r\n", id);
                        leadResponseModel.status = "Error";
                        leadResponseModel.description = "An error has occured.";
                        strResponse = JsonConvert.SerializeObject(leadResponseModel, Formatting.Indented);
                    }
                }
            }
            catch (Exception ex)
            {
                // strResponse may be empty or may already hold JSON serialized before the throw,
                // so the description becomes " - message" or that JSON followed by the message.
                strResponse = strResponse + " - " + ex.Message;
                strLog += String.Format("{0:hh:mm:ss:fff tt}[{1}]", DateTime.Now, uniqueidstr) + String.Format("\tERROR : {0} \r\n", strResponse);

                leadResponseModel.status = "Error";
                leadResponseModel.description = strResponse;
                strResponse = JsonConvert.SerializeObject(leadResponseModel, Formatting.Indented);
            }
            finally
            {
                // Runs on success and failure alike, so every request gets a body and one call to
                // Writelog; logPrint 1 turns writing on and the file name is PostLeadLogs.
                response.Content = new StringContent(strResponse, Encoding.UTF8, "application/json");
                Writelog.WriteError(strLog, 1, logFileName);
            }

            return response;
        }

        private string FetchChannelCodeServiceId(string channelCode,ref string UniqueId,ref string strLog)
        {
            string servicededupeid = string.Empty;
            // ChannelCodeMapping is read as comma-separated code~id pairs. This line is outside
            // the try, so a missing setting throws into the catch of PostLead.
            string[] ArrChannelCodeMapping = ConfigurationManager.AppSettings["ChannelCodeMapping"].Split(',');
            try
            {
                // The first matching code wins. Example: with "WEB~12,APP~15" and channel "APP"
                // the result is "15"; an unmatched or null channel falls back to the ServiceId
                // setting.
                foreach (var item in ArrChannelCodeMapping)
                {
                    string[] ChannelMapping = item.Split('~');
                    if (channelCode == ChannelMapping[0])
                    {
                        servicededupeid = ChannelMapping[1];
                        break;
                    }
                }
                if (servicededupeid == "")
                {
                    servicededupeid = ConfigurationManager.AppSettings["ServiceId"];
                }
            }
            catch (Exception ex)
            {
                // Errors are added to the caller's log through the ref parameter and swallowed,
                // and the id found so far, possibly empty, is returned.
                strLog = strLog + String.Format("{0:hh:mm:ss:fff tt}[{1}]", DateTime.Now, UniqueId) + string.Format("\tERROR[FetchChannelCodeServiceId] : {0} \r\n", ex.Message);
            }

            return servicededupeid;
        }

    }
}
