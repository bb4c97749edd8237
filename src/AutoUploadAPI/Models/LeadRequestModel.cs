/*
 * Carries one posted lead. The Required attributes only record failures in ModelState, which
 * PostLead does not read; its own checks decide rejection. PostLead overwrites serviceId,
 * unique_request_id and delay_interval_in_minutes, so values the client sends for them are not
 * kept.
 */
using System.Web;

namespace AutoUploadAPI.Models
{
    public class LeadRequestModel
    {
        [System.ComponentModel.DataAnnotations.Required]
        public string serviceId { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public string name { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public string email_id { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public string phone_number { get; set; }
        public string lead_score { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public string unique_id { get; set; }
        public string age { get; set; }
        public string occupation { get; set; }
        public string education { get; set; }
        public string marital_status { get; set; }
        public string household_income { get; set; }
        public string unique_request_id { get; set; }
        public string delay_interval_in_minutes { get; set; }
        public string channelcode { get; set; }
    }
}
