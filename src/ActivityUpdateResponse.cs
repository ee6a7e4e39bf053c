/*
 * Carries the outcome of a desk activity update as an immutable value. The private constructor
 * leaves the three factory methods as the only way to build one: a success has neither claimant
 * nor message, a plain failure has neither, and only an already-claimed failure carries the
 * claiming party and a localized message.
 */
namespace usb_desk_check_in_cs
{
    public class ActivityUpdateResponse
    {
        private readonly bool success;
        private readonly string alreadyClaimedBy;
        private readonly string i18Message;

        private ActivityUpdateResponse(bool success, string alreadyClaimedBy, string i18Message)
        {
            this.success = success;
            this.alreadyClaimedBy = alreadyClaimedBy;
            this.i18Message = i18Message;
        }

        public static ActivityUpdateResponse createSuccess()
        {
            return new ActivityUpdateResponse(true, null, null);
        }

        public static ActivityUpdateResponse createAlreadyClaimedFailure(string alreadyClaimedBy, string i18Message)
        {
            return new ActivityUpdateResponse(false, alreadyClaimedBy, i18Message);
        }

        public static ActivityUpdateResponse createFailure()
        {
            return new ActivityUpdateResponse(false, null, null);
        }

        public bool isSuccess()
        {
            return success;
        }

        /// <summary>
        /// Null unless the response was built by createAlreadyClaimedFailure.
        /// </summary>
        public string getAlreadyClaimedBy()
        {
            return alreadyClaimedBy;
        }

        public string getI18Message()
        {
            return i18Message;
        }
    }
}
