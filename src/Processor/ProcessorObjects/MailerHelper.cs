/*
 * Turns stored self-service messages into HTML emails. Each SendEmails call reads the unsent
 * messages once and splits them into two sets. Messages with an author clock number and no
 * recipient go to the address MessageRecipient finds for the author's supervisor. Messages with a
 * recipient clock number go to that employee's own address. Each set is grouped by clock number,
 * so each employee is looked up once. Send builds the body, passes it to MailerHelper, and records
 * the outcome on the message as sent or failed.
 */
using iTimeBusinessLayer.Business.SelfService;
using iTimeBusinessLayer.Business.SelfService.Employee;
using iTimeBusinessLayer.Repository;
using iTimeBusinessLayer.Repository.SelfService.Employee;
using ISYSLogging;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Mail;

namespace Processor.ProcessorObjects
{
    sealed class MessageMailer
    {
        /// <summary>
        /// Volatile so that a thread skipping the lock in the getter sees a fully built instance,
        /// not a stale null.
        /// </summary>
        private static volatile MessageMailer instance;
        private static object syncRoot = new Object();

        private MessageMailer() { }

        public static MessageMailer Instance
        {
            get
            {
                // The outer test avoids the lock once the instance exists, and the inner test
                // stops two threads that both saw null from each creating an instance.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new MessageMailer();
                        }
                    }
                }

                return instance;
            }

            // Replaces the shared instance without taking the lock, and setting null makes the
            // next get build a new one.
            set => instance = value;
        }

        public void SendEmails()
        {
            ISYSLog.Debug("Begin", nameof(SendEmails));

            // Get all unsent
            var messages = SS_MessageRepository.Instance.GetUnsentEmails();

            // Both filters run over the same list, and a message with both an author and a
            // recipient goes only to ToEmployees, because the first filter requires no recipient
            // value.
            if (messages.Count == 0)
            {
                ISYSLog.Debug("No Unsent Messages", nameof(SendEmails));
            }
            else
            {
                // From Employees
                FromEmployees(messages.Where(x => x.data.SSM_Author_ClockNumber > 0 && !x.data.SSM_Recipient_ClockNumber.HasValue).ToList());

                // To Employees
                ToEmployees(messages.Where(x => x.data.SSM_Recipient_ClockNumber > 0).ToList());
            }

            ISYSLog.Debug("End", nameof(SendEmails));
        }

        private void FromEmployees(List<SS_Message> messages)
        {
            if (messages.Count == 0) return;

            ISYSLog.Debug($"{messages.Count} Email Messages to send FROM Employees.", nameof(FromEmployees));

            // Group by clock number
            foreach (var group in messages.GroupBy(x => x.data.SSM_Author_ClockNumber))
            {
                // The filter in SendEmails kept only author numbers above zero, so the nullable
                // key has a value here. When no employee is found, the group's messages are
                // neither sent nor marked failed in this run.
                SessionEmployee emp = SessionEmployeeRepository.Instance.FromClockNumberForSelfService(group.Key.Value);

                if (emp != null)
                {
                    // This is looked up once per author, so every message in the group shares one
                    // outcome: all fail below when it is blank, or all go to the same address.
                    string supervisorEmail = MessageRecipient.GetRecipientEmail(emp);

                    foreach (SS_Message message in group.ToList())
                    {
                        if (string.IsNullOrWhiteSpace(supervisorEmail))
                        {
                            message.SendFail("Could not find a recipient email for Supervisor, Department or Sub Department.");
                            ISYSLog.Debug("Could not find a recipient email for Supervisor, Department or Sub Department.", nameof(FromEmployees));
                            continue;
                        }

                        string result = Send(message, supervisorEmail, null);
                        ISYSLog.Debug("Sent email. " + result, nameof(FromEmployees));
                    }
                }
            }

            ISYSLog.Debug("Finished sending Emails.", nameof(FromEmployees));
        }

        private void ToEmployees(List<SS_Message> messages)
        {
            if (messages.Count == 0) return;

            ISYSLog.Debug($"{messages.Count} Email Messages to send TO Employees.", nameof(ToEmployees));
            
            // Group by clock number
            foreach (var group in messages.GroupBy(x => x.data.SSM_Recipient_ClockNumber))
            {
                SessionEmployee emp = SessionEmployeeRepository.Instance.FromClockNumberForSelfService(group.Key.Value);

                // Unlike FromEmployees, a missing employee or a blank email skips the group
                // without marking its messages failed.
                if (emp != null && !string.IsNullOrWhiteSpace(emp.data.EMP_Email))
                {
                    foreach (SS_Message message in group.ToList())
                    {
                        // Passing the full name makes Send add a greeting, while FromEmployees
                        // passes null, so supervisor mails have none.
                        string result = Send(message, emp.data.EMP_Email, emp.FullName);
                        ISYSLog.Debug("Sent email. " + result, nameof(ToEmployees));
                    }
                }
            }

            ISYSLog.Debug("Finished sending Emails.", nameof(ToEmployees));
        }

        public string Send(SS_Message message, string recipientAddress, string recipientName)
        {
            // Returns before SetAsSent or SendFail, so the message keeps whatever state it already
            // had.
            if (string.IsNullOrWhiteSpace(recipientAddress))
            {
                return "Failed to send email because recipient address is blank";
            }

            string body = string.Empty;
            string result = string.Empty;

            try
            {
                // Both parts are HTML-encoded, so text such as <b> arrives as literal characters
                // and not markup. With a name, the body is a greeting paragraph followed by the
                // body paragraph; with null, it is the body paragraph alone.
                if (recipientName != null) body += $"<p>Dear {WebUtility.HtmlEncode(recipientName)},</p>";
                body += $"<p>{WebUtility.HtmlEncode(message.data.SSM_Body)}</p>";

                MailerHelper emailHelper = new MailerHelper(recipientAddress, message.data.SSM_Subject, body, "Self Service");
                emailHelper.SendEmail();

                result = $"Email sent to {recipientAddress}";
                // The message is marked sent only after SendEmail returns. Any exception from
                // building or sending, including bad SMTP settings, reaches the catch and is
                // recorded through SendFail.
                message.SetAsSent(result);
                ISYSLog.Info(result, nameof(Send));
            }
            catch (Exception ex)
            {
                result = $"Failed to send email to {recipientAddress} because: {ex.Message}";
                message.SendFail(result);
            }

            return result;
        }
    }

    /// <summary>
    /// Sends one HTML email through the SMTP server of the settings.
    /// </summary>
    class MailerHelper
    {
        private readonly string _to;
        private readonly string _subject;
        private readonly string _htmlBody;
        private readonly string _fromName;

        public MailerHelper(string to, string subject, string htmlBody, string fromName)
        {
            _to = to;
            _subject = subject;
            _htmlBody = htmlBody;
            _fromName = fromName;
        }

        public void SendEmail()
        {
            // Host, port and sender address are read from app settings on every call, so a missing
            // or non-numeric SMTPPort makes int.Parse throw before any connection is made. Both
            // using blocks dispose of the client and the message even when Send throws.
            using (SmtpClient client = new SmtpClient(ConfigurationManager.AppSettings["SMTPHost"], int.Parse(ConfigurationManager.AppSettings["SMTPPort"])))
            using (MailMessage mail = new MailMessage(new MailAddress(ConfigurationManager.AppSettings["SMTPFromAddress"], _fromName), new MailAddress(_to)))
            {
                mail.Subject = _subject;
                mail.Body = _htmlBody;
                mail.IsBodyHtml = true;
                client.Send(mail);
            }
        }
    }
}
