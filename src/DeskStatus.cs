/*
 * Holds the mutable state reported for one desk: the user name, the computer, the current and last
 * seen dongle, idle seconds and the resolved desk name. Only username and computer are set at
 * construction. The rest stay null or zero until their setters are called.
 */
namespace usb_desk_check_in_cs
{
    public class DeskStatus
    {
        private string username;
        private int idlesec;
        private string dongle;
        private string lastKnownDongle;
        private string computer;
        private string deskName;

        public DeskStatus(string username, string computer)
        {
            this.username = username;
            this.computer = computer;
        }

        internal void setComputer(string computer)
        {
            this.computer = computer;
        }

        internal string getComputer()
        {
            return computer;
        }

        internal void setDeskName(string deskName)
        {
            this.deskName = deskName;
        }

        internal string getDeskName()
        {
            return deskName;
        }

        internal void setIdlesec(int idlesec)
        {
            this.idlesec = idlesec;
        }

        internal string getUsername()
        {
            return username;
        }

        internal void setUsername(string username)
        {
            this.username = username;
        }

        internal string getDongle()
        {
            return dongle;
        }

        internal int getIdlesec()
        {
            return idlesec;
        }

        /// <summary>
        /// A null dongle clears the current one but keeps lastKnownDongle, so after unplugging,
        /// dongle is null while the previous id is still available.
        /// </summary>
        internal void setDongle(string dongle)
        {
            this.dongle = dongle;

            if (dongle != null)
            {
                lastKnownDongle = dongle;
            }
        }

        /// <summary>
        /// Sets the value directly, including null, unlike setDongle.
        /// </summary>
        internal void setLastKnownDongle(string lastKnownDongle)
        {
            this.lastKnownDongle = lastKnownDongle;
        }

        internal string getLastKnownDongle()
        {
            return lastKnownDongle;
        }
    }
}
