/*
 * Carries dump options; OnlyHosting is false until set.
 */
namespace DraveVio
{
    public class BackupSettings
    {
        private bool m_onlyHosting;

        public bool OnlyHosting 
        {
            get { return m_onlyHosting; }
            set { m_onlyHosting = value; }
        }
    }
}
