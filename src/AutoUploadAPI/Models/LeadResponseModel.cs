/*
 * Status and description pair that PostLead serializes as its JSON reply.
 */
namespace AutoUploadAPI.Models
{
    public class LeadResponseModel
    {
        public string status { get; set; }
        public string description { get; set; }
    }
}
