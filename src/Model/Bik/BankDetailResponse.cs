/*
 * Holds one bank's details for a BIK lookup. The lowercase property names match the JSON keys that
 * BankRepository's deserializer fills by name, and every value stays a string, dates included.
 */
namespace Quaratra.Model.Bik
{
    public class BankDetailResponse
    {
        public string bik { get; set; }
        public string ks { get; set; }
        public string name { get; set; }
        public string namemini { get; set; }
        public string index { get; set; }
        public string city { get; set; }
        public string address { get; set; }
        public string phone { get; set; }
        public string okato { get; set; }
        public string okpo { get; set; }
        public string regnum { get; set; }
        public string srok { get; set; }
        public string dateadd { get; set; }
        public string datechange { get; set; }
    }
}
