/*
 * Wraps the result code returned by the deactivate call.
 */
namespace Core.Utils.RestApi
{
    public enum DeactivateStatus
    {
        Sucess = 1,
        NotFound = 0,
        BadValidation = -1,
        BadEmailFormat = -3
    }

    public class DeactivateResponse
    {
        private int m_Result;

        public int Result
        {
            get { return m_Result; }
            set { m_Result = value; }
        }

        /// <summary>
        /// A direct cast, so a code with no member, such as -2, gives an unnamed DeactivateStatus
        /// value.
        /// </summary>
        public DeactivateStatus Status => (DeactivateStatus) m_Result;
    }
}
