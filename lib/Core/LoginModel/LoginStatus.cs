/*
 * Holds a login status byte with its display name; ToString returns the name so lists show it.
 */
namespace Solredex.CC.LoginModel
{
    /// <summary>
    /// 登录状态（在线、隐身、离线）
    /// </summary>
    public class LoginStatus
    {
        public byte Loginstatus { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
