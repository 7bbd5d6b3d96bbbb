/*
 * Tests UserDirectorySynchronisation against the in-memory User Directory, reading each employee's
 * EMP_SS_Employee and EMP_SS_Synced flags and whether a directory identifier is set. The asserts
 * show the steps a licensed employee goes through. 'E' gets an identifier on one sync and becomes
 * 'Y' and synced on the next. CheckLeftEmployees moves a left employee to 'D', and the following
 * sync moves it to 'N'.
 */
using Processor.ProcessorObjects;
using System;
using Xunit;

namespace Processor.Tests
{
    public class UserDirectorySynchronisationTests : ProcessorTest
    {
        private const string Insert = "INSERT INTO Employee (EMP_ClockNumber, EMP_Forename, EMP_Surname, EMP_Email, EMP_DEP_Code, EMP_SS_Employee) VALUES ";
        /// <summary>
        /// The last column is 1 when the employee has no directory identifier and 0 when it has
        /// one.
        /// </summary>
        private const string State = "SELECT EMP_ClockNumber, EMP_SS_Employee, EMP_SS_Synced, EMP_SS_DirectoryIdentifier IS NULL FROM Employee ORDER BY EMP_ClockNumber";

        [Fact]
        public void SynchroniseEmployeesRegistersThenLicensesNewEmployeesInBatches()
        {
            Sql(Insert + "(1, 'A', 'One', 'one@itime.example', 'D', 'E'), (2, 'B', 'Two', 'two@itime.example', 'D', 'E'), (3, 'C', 'Three', 'three@itime.example', 'D', 'E'), (4, 'D', 'Four', 'four@itime.example', 'D', 'N')");

            UserDirectorySynchronisation.Instance.SynchroniseEmployees();
            // Registration and licensing take separate runs; employee 4 is 'N' and is not
            // registered.
            Assert.Equal(new[] { "1|E|N|0", "2|E|N|0", "3|E|N|0", "4|N|N|1" }, Rows(State));

            UserDirectorySynchronisation.Instance.SynchroniseEmployees();
            Assert.Equal(new[] { "1|Y|Y|0", "2|Y|Y|0", "3|Y|Y|0", "4|N|N|1" }, Rows(State));
        }

        [Fact]
        public void FailedRegistrationsLeaveTheQueueWithOneMessagePerDepartment()
        {
            // The empty email, 'not an email' and 'c@' all fail registration, while employee 4
            // registers.
            Sql(Insert + "(1, 'A', 'Empty', '', 'D1', 'E'), (2, 'B', 'Invalid', 'not an email', 'D1', 'E'), (3, 'C', 'Invalid', 'c@', 'D2', 'E'), (4, 'D', 'Valid', 'd@itime.example', 'D2', 'E')");

            UserDirectorySynchronisation.Instance.SynchroniseEmployees();

            Assert.Equal(new[] { "1|N|F|1", "2|N|F|1", "3|N|F|1", "4|E|N|0" }, Rows(State));
            // The D1 message lists employees 1 and 2 in either order, is authored by one of them,
            // is not yet mailed and has no recipient; with D2's message that makes one per
            // department.
            Assert.Matches(@"^[12]\|N\|$", Rows("SELECT SSM_Author_ClockNumber, SSM_EmailStatus, SSM_Recipient_ClockNumber FROM SS_Message WHERE SSM_Body LIKE '%A Empty (1)%B Invalid (2)%' OR SSM_Body LIKE '%B Invalid (2)%A Empty (1)%'")[0]);
            Assert.Equal(new[] { "3" }, Rows("SELECT SSM_Author_ClockNumber FROM SS_Message WHERE SSM_Body LIKE '%C Invalid (3) c@%'"));
            Assert.Equal(new[] { "2" }, Rows("SELECT COUNT(*) FROM SS_Message"));
        }

        [Fact]
        public void ChangesArePushedAndUsersUnknownToTheDirectoryAreRegisteredAgain()
        {
            Sql(Insert + "(1, 'A', 'One', 'one@itime.example', 'D', 'E')");
            UserDirectorySynchronisation.Instance.SynchroniseEmployees();
            UserDirectorySynchronisation.Instance.SynchroniseEmployees();
            // The email change and password reset flags are cleared once pushed, as the third
            // sync's assert shows for employee 1.
            Sql("UPDATE Employee SET EMP_Email = 'new@itime.example', EMP_SS_EmailChange = 'Y', EMP_SS_PasswordReset = 'Y'");
            // Employee 2 looks licensed and synced, but the directory holds no user for its
            // identifier or email. The sync therefore puts it back to 'E' with no identifier, and
            // the next run registers it again.
            Sql("INSERT INTO Employee (EMP_ClockNumber, EMP_Email, EMP_SS_Employee, EMP_SS_DirectoryIdentifier, EMP_SS_Synced, EMP_SS_PasswordReset) VALUES (2, 'nobody@itime.example', 'Y', 'unknown', 'Y', 'Y')");

            UserDirectorySynchronisation.Instance.SynchroniseEmployees();
            Assert.Equal(new[] { "1|Y|Y|0|N|N", "2|E|N|1|N|Y" }, Rows(State.Replace(" FROM", ", EMP_SS_EmailChange, EMP_SS_PasswordReset FROM")));

            UserDirectorySynchronisation.Instance.SynchroniseEmployees();
            Assert.Equal("2|E|N|0", Rows(State)[1]);
        }

        [Fact]
        public void CheckLeftEmployeesMarksLeftLicensedEmployeesAndTheSyncRemovesTheirLicence()
        {
            Sql(Insert + "(1, 'A', 'Left', 'one@itime.example', 'D', 'E'), (2, 'B', 'Leaving', 'two@itime.example', 'D', 'E'), (3, 'C', 'Stays', 'three@itime.example', 'D', 'E')");
            UserDirectorySynchronisation.Instance.SynchroniseEmployees();
            UserDirectorySynchronisation.Instance.SynchroniseEmployees();
            // One left date is a day past and one a day ahead; only the past one is marked 'D'
            // with synced 'N'.
            Sql("UPDATE Employee SET EMP_Left_Date = @p0 WHERE EMP_ClockNumber = 1", DateTime.UtcNow.AddDays(-1));
            Sql("UPDATE Employee SET EMP_Left_Date = @p0 WHERE EMP_ClockNumber = 2", DateTime.UtcNow.AddDays(1));

            UserDirectorySynchronisation.Instance.CheckLeftEmployees();
            Assert.Equal(new[] { "1|D|N|0", "2|Y|Y|0", "3|Y|Y|0" }, Rows(State));

            UserDirectorySynchronisation.Instance.SynchroniseEmployees();
            // The licence is removed but the directory identifier is kept.
            Assert.Equal(new[] { "1|N|Y|0", "2|Y|Y|0", "3|Y|Y|0" }, Rows(State));
        }
    }
}
