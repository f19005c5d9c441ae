/*
 * Calls a remote account web service over HTTP. Each public method lays out its arguments as
 * alternating names and values and passes them to Invoke. Invoke posts them as a URL-encoded form
 * to Url plus a slash and the method name, then reads the response body as XML into the requested
 * type. Url comes from the AccountService app setting when the object is built, and one HttpClient
 * is shared by every instance. Calls are synchronous and throw on a non-success HTTP status.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Net.Http;
using System.Xml.Serialization;

namespace Solredex.CC.AppStaticHelper.WebServices
{
    /// <summary>
    /// 账号 Web 服务的客户端：以表单字段 POST 到 Url/方法名，读取 XML 应答
    /// </summary>
    public class AccountService
    {
        /// <summary>
        /// Passed to XmlSerializer as the default namespace, so the root element of every reply
        /// must be in it.
        /// </summary>
        public const string Namespace = "http://tempuri.org/";

        /// <summary>
        /// Static, so all instances reuse one client and its connections instead of creating one
        /// per call.
        /// </summary>
        private static readonly HttpClient m_Client = new HttpClient();

        public string Url { get; set; }

        public AccountService()
        {
            Url = ConfigurationManager.AppSettings["AccountService"];
        }

        public AccountInfoModel GetAccountInfoByID(long accountID, string token, long targetID)
        {
            return Invoke<AccountInfoModel>("GetAccountInfoByID", "accountID", accountID, "token", token, "targetID", targetID);
        }

        public AccountInfoModel GetAccountInfoByIdetity(long accountID, string token, string identity)
        {
            return Invoke<AccountInfoModel>("GetAccountInfoByIdetity", "accountID", accountID, "token", token, "identity", identity);
        }

        /// <summary>
        /// 添加人脉到分组，返回 0 表示成功
        /// </summary>
        public int AddFriendCard(long accountID, string token, long? groupID, long targetID)
        {
            // A null groupID is sent as an empty form field.
            return Invoke<int>("AddFriendCard", "accountID", accountID, "token", token, "groupID", groupID, "targetID", targetID);
        }

        /// <summary>
        /// nameValues must hold an even count, with string names at even positions and each value
        /// right after its name; an odd count fails with IndexOutOfRangeException when the last
        /// value is read.
        /// </summary>
        private T Invoke<T>(string method, params object[] nameValues)
        {
            List<KeyValuePair<string, string>> form = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                // Values are formatted with the invariant culture so the form text does not depend
                // on the machine's locale; a null value becomes an empty string.
                form.Add(new KeyValuePair<string, string>((string)nameValues[i], System.Convert.ToString(nameValues[i + 1], CultureInfo.InvariantCulture) ?? ""));
            }
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Url + "/" + method) { Content = new FormUrlEncodedContent(form) };
            using (HttpResponseMessage response = m_Client.Send(request))
            {
                response.EnsureSuccessStatusCode();
                // The root element name follows XmlSerializer defaults for T, so an int reply is
                // read from an int element in that namespace.
                return (T)new XmlSerializer(typeof(T), Namespace).Deserialize(response.Content.ReadAsStream());
            }
        }
    }

    /// <summary>
    /// Web 服务返回的账号信息
    /// </summary>
    public class AccountInfoModel
    {
        public long AccountID { get; set; }
        public string UserIdentity { get; set; }
        public string RealName { get; set; }
        public string NickName { get; set; }
        public string Sex { get; set; }
        public string Position { get; set; }
        public string CompanyName { get; set; }
        public string CompanyAddress { get; set; }
        public string CompanyArea { get; set; }
        public string CompanyCity { get; set; }
        public string CompanyCountry { get; set; }
        public string CompanyEmail { get; set; }
        public string CompanyFax { get; set; }
        public string CompanyHomepage { get; set; }
        public string CompanyTelephone { get; set; }
        public string IM { get; set; }
        public string Mobile { get; set; }
        public string OperatingRange { get; set; }
        public string PersonAddress { get; set; }
        public string PersonArea { get; set; }
        public string PersonCity { get; set; }
        public string PersonCountry { get; set; }
        public string PersonEmail { get; set; }
        public string PersonHomepage { get; set; }
        public string PersonTelephone { get; set; }
        public long? Creator { get; set; }
        public int ActiveState { get; set; }
        public string AvatorPath { get; set; }
        public string CardPath { get; set; }
        public string LogoPath { get; set; }
    }
}
