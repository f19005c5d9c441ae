/*
 * Account or contact record that is binary-serializable and raises PropertyChanged for a few
 * display-related properties. The event, IpAddress and ChatWindow have their backing fields kept
 * out of serialization, so they come back null after a round trip. Six properties use explicit
 * fields and OnPropertyChanged. Every other property is a plain auto-property that does not notify
 * bound views when it changes.
 */
using System;
using System.ComponentModel;
using System.Net;

namespace Solredex.CC.MainModel
{
    /// <summary>
    /// 账号（人脉）信息
    /// </summary>
    [Serializable]
    public class AccountInfoModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Without this, serializing the model would also try to serialize every subscriber held by
        /// the delegate.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        private string m_RealName;
        private int m_ActiveState;
        private byte[] m_AvatorImage;
        private byte[] m_LogoImage;
        private byte[] m_CardImage;
        private bool m_AvatarFlicker;

        public long? AccountID { get; set; }
        public long? GroupID { get; set; }
        public string UserIdentity { get; set; }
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
        /// <summary>
        /// Password bytes as stored in and read from the LoginRecord table.
        /// </summary>
        public byte[] Password { get; set; }
        /// <summary>是否记住密码</summary>
        public int Isrp { get; set; }
        public string Token { get; set; }

        /// <summary>
        /// The field: target puts the attribute on the property's backing field; the endpoint is
        /// not kept across serialization.
        /// </summary>
        [field: NonSerialized]
        public IPEndPoint IpAddress { get; set; }

        /// <summary>
        /// Excluded from serialization in the same way, so it is null on a deserialized copy.
        /// </summary>
        [field: NonSerialized]
        public object ChatWindow { get; set; }

        public string RealName
        {
            get { return m_RealName; }
            // The setter raises the event even when the new value equals the old one.
            set { m_RealName = value; OnPropertyChanged("RealName"); }
        }

        public int ActiveState
        {
            get { return m_ActiveState; }
            set { m_ActiveState = value; OnPropertyChanged("ActiveState"); }
        }

        public byte[] AvatorImage
        {
            get { return m_AvatorImage; }
            set { m_AvatorImage = value; OnPropertyChanged("AvatorImage"); }
        }

        public byte[] LogoImage
        {
            get { return m_LogoImage; }
            set { m_LogoImage = value; OnPropertyChanged("LogoImage"); }
        }

        public byte[] CardImage
        {
            get { return m_CardImage; }
            set { m_CardImage = value; OnPropertyChanged("CardImage"); }
        }

        public bool AvatarFlicker
        {
            get { return m_AvatarFlicker; }
            set { m_AvatarFlicker = value; OnPropertyChanged("AvatarFlicker"); }
        }

        /// <summary>
        /// The name must match the property name exactly for bindings to refresh; with no
        /// subscribers nothing is raised.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
