// ReSharper disable InconsistentNaming

namespace Core.Utils.RestApi
{
    public enum PublicKeyStatus
    {
        WaitingForActivation = 0,
        Activated = 1,
        Deactivated = 2,
        NotFound = -1
    }

    public class GetStatusResponse
    {
        private int m_Result;

        public int Result
        {
            get { return m_Result; }
            set { m_Result = value; }
        }

        /// <summary>
        /// Casts the server code directly, so 0 to 2 and -1 map to named states while any other
        /// code yields an unnamed PublicKeyStatus value.
        /// </summary>
        public PublicKeyStatus Status => (PublicKeyStatus) m_Result;
    }
}
