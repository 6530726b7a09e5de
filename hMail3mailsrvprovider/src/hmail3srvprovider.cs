/*
 * Adapts the shared COM mail server provider to one server version: the constructor declares
 * supported features, and overrides supply the COM class name, quota scaling, a service restart
 * and a connect before the inherited database check. All server calls are late-bound through
 * reflection on the inherited mailApp object.
 */
using hMailmailsrvprovider;

using MailMsgMigrMng;

using System.Reflection;

namespace hMail3mailsrvprovider
{
    public class hMail3srvprovider : hMailmailsrvprovider.hMailsrvprovider
    {
        public hMail3srvprovider()
            : base(MailSrvProviderFlags.providesFlagAccounts |
                    MailSrvProviderFlags.providesFlagMailSummary |
                    MailSrvProviderFlags.providesFlagDomains |
                    MailSrvProviderFlags.providesFlagAccountSettings)
        {
        }

        public override string IdString
        {
            get { return "hMail3"; }
        }

        protected override string getClassName()
        {
            return "hCOM.BaseApp";
        }

        protected override int getMailQuota(int quota)
        {
            // Integer division truncates, so 2500 gives 2 and anything below 1000 gives 0.
            return quota / 1000;
        }

        protected override void restartService()
        {
            int state;
            state = (int)mailApp.GetType().InvokeMember("ServiceState", BindingFlags.GetProperty, null,
               mailApp, new object[] { 1 });

            // Stop then Start run only when ServiceState returns 4, and any other state leaves the
            // service untouched.
            if (state == 4)
            {
                mailApp.GetType().InvokeMember("Stop", BindingFlags.InvokeMethod, null,
                   mailApp, new object[] { 1 });
                mailApp.GetType().InvokeMember("Start", BindingFlags.InvokeMethod, null,
                   mailApp, new object[] { 1 });
            }
        }

        protected override void doCheckDb()
        {
            // Connect is called before the base check runs.
            mailApp.GetType().InvokeMember("Connect", BindingFlags.InvokeMethod, null,
              mailApp, null);
            base.doCheckDb();
        }
    }
}
