/*
 * Wraps the key server's CheckKey result code and maps it to a status.
 */
namespace Core.Utils.RestApi
{
    public enum CheckKeyStatus
    {
        ExistsAndActive = 1,
        NotFound = -1,
        ServerError = -2
    }

    public class CheckKeyResponse
    {
        private int m_Result;

        public int Result
        {
            get { return m_Result; }
            set { m_Result = value; }
        }

        /// <summary>
        /// Only -1 maps to NotFound; zero or any positive code, such as 3, means ExistsAndActive,
        /// and every other negative code, such as -2 or -7, becomes ServerError.
        /// </summary>
        public CheckKeyStatus Status
        {
            get
            {
                var cks = CheckKeyStatus.ServerError;

                if (m_Result == (int)CheckKeyStatus.NotFound)
                    cks = CheckKeyStatus.NotFound;
                else if (m_Result >= 0)
                    cks = CheckKeyStatus.ExistsAndActive;

                return cks;
            }
        }
    }
}
