/*
 * Runs MessageMailer.SendEmails on rows seeded in the shared database and checks two results. The
 * first is each SS_Message row's status and result, read back in insertion order. The second is
 * the SMTP sessions recorded by the listener in ProcessorTest. One test traces how a recipient
 * address is chosen; the other checks failures and that a failed message is not sent on a later
 * run.
 */
using Processor.ProcessorObjects;
using Xunit;

namespace Processor.Tests
{
    public class MessageMailerTests : ProcessorTest
    {
        private const string Results = "SELECT SSM_EmailStatus, SSM_EmailResult FROM SS_Message ORDER BY SSM_ID";

        [Fact]
        public void SendEmailsMailsEachUnsentMessageToItsRecipient()
        {
            Sql("INSERT INTO Department (DEP_Code, DEP_Email) VALUES ('D1', 'dep@itime.example'), ('D2', '')");
            Sql("INSERT INTO SubDepartment (SDP_Code, SDP_Email) VALUES ('S1', 'sub@itime.example')");
            // The seed covers each recipient route the asserts expect. Al's message goes to his
            // supervisor Sue. Bo has no supervisor, so his department D1's address is used. Cy's
            // department D2 has an empty email, so his sub department S1's address is used. Ann's
            // message names her as recipient.
            Sql("INSERT INTO Employee (EMP_ClockNumber, EMP_Forename, EMP_Surname, EMP_Email, EMP_DEP_Code, EMP_SDP_Code, EMP_Supervisor_ClockNumber) VALUES " +
                "(1, 'Sue', 'Boss', 'sup@itime.example', 'D1', NULL, NULL), (2, 'Al', 'A', 'al@itime.example', 'D1', 'S1', 1), (3, 'Bo', 'B', NULL, 'D1', 'S1', NULL), (4, 'Cy', 'C', NULL, 'D2', 'S1', NULL), (5, 'Ann', 'Smith', 'ann@itime.example', 'D2', NULL, NULL)");
            Sql("INSERT INTO SS_Message (SSM_Author_ClockNumber, SSM_Recipient_ClockNumber, SSM_Subject, SSM_Body) VALUES (2, NULL, 'S2', 'From Al'), (3, NULL, 'S3', 'From Bo'), (4, NULL, 'S4', 'From Cy'), (NULL, 5, 'S5', 'To Ann')");

            MessageMailer.Instance.SendEmails();

            Assert.Equal(new[] { "S|Email sent to sup@itime.example", "S|Email sent to dep@itime.example", "S|Email sent to sub@itime.example", "S|Email sent to ann@itime.example" }, Rows(Results));
            Assert.Equal(4, Mails.Count);
            // Each recorded mail holds the SMTP command lines as well as the data, so the envelope
            // recipient can be checked; index 3 is the fourth mail received, the one to Ann.
            Assert.Contains("RCPT TO:<ann@itime.example>", Mails[3]);
            Assert.Contains("<p>Dear Ann Smith,</p><p>To Ann</p>", Mails[3]);
        }

        [Fact]
        public void MessagesWithNoRecipientOrRefusedAreMarkedFailedAndNotPickedUpAgain()
        {
            Sql("INSERT INTO Employee (EMP_ClockNumber, EMP_Forename, EMP_Surname, EMP_Email) VALUES (1, 'No', 'Body', NULL), (2, 'Re', 'Fused', 'refused@itime.example')");
            Sql("INSERT INTO SS_Message (SSM_Author_ClockNumber, SSM_Recipient_ClockNumber, SSM_Subject, SSM_Body) VALUES (1, NULL, 'S1', 'From No'), (1, NULL, 'S1', 'Again from No'), (NULL, 2, 'S2', 'To Re')");

            MessageMailer.Instance.SendEmails();
            // Every employee now has an email and a sub department, so any mail or changed result
            // on the second run would mean a failed message was picked up again.
            Sql("INSERT INTO SubDepartment (SDP_Code, SDP_Email) VALUES ('S1', 'sub@itime.example')");
            Sql("UPDATE Employee SET EMP_SDP_Code = 'S1', EMP_Email = 'now@itime.example'");
            MessageMailer.Instance.SendEmails();

            Assert.Equal("F|Could not find a recipient email for Supervisor, Department or Sub Department.", Rows(Results)[0]);
            // Both messages from employee 1 get the same failure, so one failed message does not
            // stop the next.
            Assert.Equal(Rows(Results)[0], Rows(Results)[1]);
            Assert.StartsWith("F|Failed to send email to refused@itime.example because: ", Rows(Results)[2]);
            Assert.Empty(Mails);
        }
    }
}
