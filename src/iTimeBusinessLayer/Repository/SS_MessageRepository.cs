/*
 * Lazily created single instance that lists SS_Message rows still waiting to be emailed.
 */
using iTimeBusinessLayer.Business.SelfService;
using System;
using System.Collections.Generic;

namespace iTimeBusinessLayer.Repository
{
    public sealed class SS_MessageRepository
    {
        private static readonly Lazy<SS_MessageRepository> instance = new Lazy<SS_MessageRepository>(() => new SS_MessageRepository());

        private SS_MessageRepository() { }

        public static SS_MessageRepository Instance => instance.Value;

        /// <summary>
        /// Messages whose email is neither sent nor failed.
        /// </summary>
        public List<SS_Message> GetUnsentEmails()
        {
            // Results come in ascending SSM_ID order. A message leaves this list once SetAsSent or
            // SendFail saves 'S' or 'F'.
            return Database.Query("SELECT * FROM SS_Message WHERE SSM_EmailStatus = @p0 ORDER BY SSM_ID", SS_Message.Read, 'N');
        }
    }
}
