/*
 * Carries the record that sDocRestApi.SetPublicKey posts as JSON: a client identifier, the key's
 * UID, the email taken from DocKey.EMail and the public-only RSA XML string from DocKey.PublicKey.
 */
namespace Core.Utils.RestApi
{
    public class PublicKey
    {
        private string m_Client;
        private string m_UID;
        private string m_Email;
        private string m_Key;

        public string Client
        {
            get { return m_Client; }
            set { m_Client = value; }
        }

        public string UID
        {
            get { return m_UID; }
            set { m_UID = value; }
        }

        public string Email
        {
            get { return m_Email; }
            set { m_Email = value; }
        }

        public string Key
        {
            get { return m_Key; }
            set { m_Key = value; }
        }
    }
}
