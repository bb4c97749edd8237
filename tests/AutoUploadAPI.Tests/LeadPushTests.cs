/*
 * Drives the LeadPush controller by posting JSON leads and deserializing the replies as
 * LeadResponseModel. Each test then checks the row the service stored, looked up by the lead's
 * unique_id in the leads or rejected_leads table. The test for the request log polls the day's log
 * file.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web.Http;
using AutoUploadAPI.DAL;
using AutoUploadAPI.Models;
using Newtonsoft.Json;
using Xunit;

namespace AutoUploadAPI.Tests
{
    // The controller as WebApiConfig routes it, in memory; leads go through the SQL Server stand-in
    // to MariaDB, and are read back from MariaDB directly.
    public class LeadPushTests
    {
        /// <summary>
        /// Built once and shared by every test; each Send wraps it in a new HttpServer and
        /// HttpClient.
        /// </summary>
        static readonly HttpConfiguration config = Configure();

        static HttpConfiguration Configure()
        {
            var configuration = new HttpConfiguration();
            WebApiConfig.Register(configuration);
            return configuration;
        }

        static string Send(HttpMethod method, object lead = null)
        {
            using (var client = new HttpClient(new HttpServer(config)))
            {
                var request = new HttpRequestMessage(method, "http://localhost/api/LeadPush");
                if (lead != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(lead), Encoding.UTF8, "application/json");
                // Blocks on .Result and returns the body text whatever the status code, so
                // failures show up only in the parsed status and description.
                return client.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
            }
        }

        static LeadResponseModel Post(LeadRequestModel lead)
        {
            return JsonConvert.DeserializeObject<LeadResponseModel>(Send(HttpMethod.Post, lead));
        }

        /// <summary>
        /// Every lead gets a new Guid as unique_id, so Stored finds this lead's row alone; the
        /// defaults form an accepted lead with a ten-digit phone.
        /// </summary>
        static LeadRequestModel Lead(string channelcode = "WEB", string phone = "9876543210", string email = "lead@example.com", string name = "Asha")
        {
            return new LeadRequestModel { name = name, phone_number = phone, email_id = email, lead_score = "7", unique_id = Guid.NewGuid().ToString(), channelcode = channelcode };
        }

        static DataRow Stored(string table, string uniqueId)
        {
            // Rows[0] throws IndexOutOfRangeException when no row was stored, which fails the
            // calling test.
            return MySqlDB.ReadDataTable("SELECT * FROM " + table + " WHERE unique_id = @u", new object[] { "@u", uniqueId }).Rows[0];
        }

        [Fact]
        public void HealthCheckAnswers()
        {
            // The GET reply is a JSON-serialized string, hence the quotes inside the expected
            // text.
            Assert.Equal("\"API is working\"", Send(HttpMethod.Get));
        }

        // The test settings hold a negative DelayIntervalInMinutes, which is stored as "0".
        [Fact]
        public void AcceptedLeadIsStoredWithMappedServiceIdGuidAndDelay()
        {
            var lead = Lead("APP");
            var response = Post(lead);

            Assert.Equal("Success", response.status);
            var row = Stored("leads", lead.unique_id);
            Assert.Equal("Lead Id:" + row["id"], response.description);
            Assert.Equal("102", row["serviceId"]);
            Assert.True(Guid.TryParse((string)row["unique_request_id"], out _));
            Assert.Equal("0", row["delay_interval_in_minutes"]);
            Assert.Equal("9876543210", row["phone_number"]);
        }

        [Fact]
        public void UnknownChannelTakesServiceIdSetting()
        {
            var lead = Lead("NONE");

            Assert.Equal("Success", Post(lead).status);
            // A channel code that the service does not map must fall back to the ServiceId
            // setting, expected here as "100".
            Assert.Equal("100", Stored("leads", lead.unique_id)["serviceId"]);
        }

        [Theory]
        [InlineData("987654321", "lead@example.com", "Invalid Phone Number : 987654321, Lead Rejected!")]
        [InlineData("9876543210", "", "Please provide mandatory parameters i.e. phone,name,score,email,uniqueid.\tLead Rejected")]
        [InlineData("9876543210", null, "Please provide mandatory parameters i.e. phone,name,score,email,uniqueid.\tLead Rejected")]
        public void RejectedLeadIsStoredAndAnswersFailed(string phone, string email, string description)
        {
            // The cases are a nine-digit phone and an empty or null email; all three must still be
            // stored in rejected_leads with the phone as sent.
            var lead = Lead(phone: phone, email: email);
            var response = Post(lead);

            Assert.Equal("Failed", response.status);
            Assert.Equal(description, response.description);
            Assert.Equal(phone, Stored("rejected_leads", lead.unique_id)["phone_number"]);
        }

        [Fact]
        public void DatabaseErrorAnswersErrorWithItsMessage()
        {
            var response = Post(Lead(name: new string('x', 300)));

            Assert.Equal("Error", response.status);
            Assert.StartsWith(" - Data too long for column", response.description);
        }

        [Fact]
        public void EveryRequestIsLoggedInTheDaysFile()
        {
            var lead = Lead();
            Post(lead);

            // The log sits under LogPath in a folder named by the day as ddMMyyyy, in
            // PostLeadLogs-ddMMyyyy.Log.
            string day = DateTime.Now.ToString("ddMMyyyy");
            string file = Path.Combine(ConfigurationManager.AppSettings["LogPath"], day, "PostLeadLogs-" + day + ".Log");
            // Waits up to 50 × 100 ms = 5 seconds for the file to contain this lead's unique_id,
            // since the entry may be written after the reply.
            for (int wait = 0; wait < 50 && !(File.Exists(file) && File.ReadAllText(file).Contains(lead.unique_id)); wait++)
                Thread.Sleep(100);
            Assert.Contains("API Parameters : '101','Asha','9876543210','lead@example.com','7','" + lead.unique_id + "'", File.ReadAllText(file));
        }
    }
}
