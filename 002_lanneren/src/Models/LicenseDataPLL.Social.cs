namespace lanneren.Models
{
    // The partner licence as the account page shows it: who gave it, until when, and its page.
    // Plain text like the record's other fields; nothing here checks or grants a licence.
    public partial class LicenseDataPLL
    {
        public string Who { get; set; }
        public string EndDate { get; set; }
        public string Link { get; set; }
    }
}
