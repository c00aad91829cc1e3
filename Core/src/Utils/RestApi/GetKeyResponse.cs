/*
 * Holds the GetKey reply: ID, key string and UID; sDocRestApi.HasPublicKey treats an ID of -1 as
 * no key stored for that email.
 */
namespace Core.Utils.RestApi
{
    public class GetKeyResponse
    {
        private int m_ID;
        private string m_Key;
        private string m_UID;

        public int ID
        {
            get { return m_ID; }
            set { m_ID = value; }
        }

        public string Key
        {
            get { return m_Key; }
            set { m_Key = value; }
        }

        public string UID
        {
            get { return m_UID; }
            set { m_UID = value; }
        }
    }
}
