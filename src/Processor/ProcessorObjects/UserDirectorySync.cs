/*
 * Keeps self-service employees in step with a remote user directory. A lazily created singleton
 * reads the product code, endpoint and authentication from app settings. SynchroniseEmployees
 * loads the self-service employees, splits them with three predicates into new, update and
 * deactivate lists, and then processes those lists in that order. New employees are registered in
 * batches, and each response is matched back to its employee by the registration's TransactionId;
 * failed registrations become one saved message per department. Updates and deactivations run in
 * parallel per employee through license, email and password helpers, which change status
 * characters and raise a saveEmp flag that decides whether the record is saved. CheckLeftEmployees
 * is a separate entry point that hands deactivation of left employees to the repository.
 */
using iTimeBusinessLayer.Business.SelfService;
using iTimeBusinessLayer.Business.SelfService.Employee;
using iTimeBusinessLayer.Repository;
using iTimeBusinessLayer.Repository.SelfService.Employee;
using ISYSLogging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UserDirectoryRPC;

namespace Processor.ProcessorObjects
{
    /// <summary>
    /// Sealed singleton, so every caller shares one instance and the settings it read when it was
    /// built.
    /// </summary>
    sealed class UserDirectorySynchronisation
    {
        /// <summary>
        /// Marked volatile so that the unlocked first check in Instance sees a fully constructed
        /// object once another thread has published it.
        /// </summary>
        private static volatile UserDirectorySynchronisation instance;
        /// <summary>
        /// Lock object that serialises creation of the single instance.
        /// </summary>
        private static object syncRoot = new object();
        /// <summary>
        /// Read once, when the instance is constructed. AppSettings returns null for a missing key,
        /// and that null is then passed straight into every directory request.
        /// </summary>
        private string _productCode = ConfigurationManager.AppSettings["ProductCode"];
        private string _apiEndPoint = ConfigurationManager.AppSettings["DirectoryAPIUri"];
        private string _apiAuthentication = ConfigurationManager.AppSettings["DirectoryAPIAuthentication"];

        /// <summary>
        /// The private constructor forces all access through Instance.
        /// </summary>
        private UserDirectorySynchronisation() { }

        /// <summary>
        /// Return an instance of the Sychronisation Object
        /// </summary>
        public static UserDirectorySynchronisation Instance
        {
            // Double-checked locking: after the first creation, reads take no lock at all.
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // Rechecked inside the lock because two threads can both pass the outer
                        // check. Without this check each of them would build its own instance.
                        if (instance == null)
                        {
                            instance = new UserDirectorySynchronisation();
                        }
                    }
                }

                return instance;
            }
            // Assigns without taking the lock. Setting null makes the next get build a fresh
            // instance, which rereads the app settings.
            set { instance = value; }
        }

        /// <summary>
        /// Check for Deactivated/Left Employees and deactivate them.
        /// </summary>
        /// <returns></returns>
        public void CheckLeftEmployees()
        {
            ISYSLogging.ISYSLog.Debug("Begin", "CheckingLeftEmployees", ISYSLogging.VerbosityLevel.Basic);
            // The repository performs the deactivation and returns how many employees it affected.
            // That number is only logged here.
            var deactivatedCount = EmployeesRepository.Instance.DeactivateAllActiveLeftEmployees();
            ISYSLogging.ISYSLog.Debug($"{deactivatedCount} Left Employees set to be deactivated", "CheckingLeftEmployees", ISYSLogging.VerbosityLevel.Basic);
            ISYSLogging.ISYSLog.Debug("End", "CheckingLeftEmployees", ISYSLogging.VerbosityLevel.Basic);
        }

        /// <summary>
        /// Synchronise clock employees with directory users.
        /// </summary>
        /// <returns></returns>
        public void SynchroniseEmployees()
        {
            ISYSLogging.ISYSLog.Debug("Begin", "SynchroniseEmployees", ISYSLogging.VerbosityLevel.Basic);
            List<SessionEmployee> employees = SessionEmployeeRepository.Instance.SelfServiceEmployees();
            // With no self-service employees, no directory calls are made at all.
            if (employees.Count == 0)
            {
                ISYSLogging.ISYSLog.Debug("No Self Service Employees", "SynchroniseEmployees", ISYSLogging.VerbosityLevel.Basic);
                return;
            }

            // The three lists never overlap. Deactivation needs a left date at or before now; the
            // other two need no left date or a future one. New needs a blank directory identifier
            // and update needs a non-blank one. An employee who has left but whose status is not
            // 'D' lands in no list and is skipped. The lists are built before any processing, so
            // employees registered below are not in updateEmployees during this run.
            List<SessionEmployee> deactivateEmployees = employees.Where(x => ToBeDeactivated(x)).ToList();
            List<SessionEmployee> addEmployees = employees.Where(x => NewEmployees(x)).ToList();
            List<SessionEmployee> updateEmployees = employees.Where(x => UpdateEmployees(x)).ToList();

            //New Employees
            RegisterNewUsers(addEmployees);
            //Update Directory user
            UpdateDirectoryUser(updateEmployees);
            //Deactivate User
            DeactivateEmployee(deactivateEmployees);
            ISYSLogging.ISYSLog.Debug("End", "SynchroniseEmployees", ISYSLogging.VerbosityLevel.Basic);
        }

        /*******
        * Filter employees into deactivation, new and update for processing
        *******/

        /// <summary>
        /// Check if the employee should be deactivated.
        /// </summary>
        /// <param name="employee"></param>
        /// <returns></returns>
        private bool ToBeDeactivated(SessionEmployee employee)
        {
            //Check if leaving date set and prior to today
            if (employee.data.EMP_Left_Date != null && employee.data.EMP_Left_Date.Value <= DateTime.UtcNow)
            {
                //SS Employee status set to deactivate
                return employee.data.EMP_SS_Employee.Equals('D');
            }
            // Example: a left date of yesterday with status 'D' returns true, while the same date
            // with status 'Y' falls through to false.
            return false;
        }

        /// <summary>
        /// Check if the employee is a new employee.
        /// </summary>
        /// <param name="employee"></param>
        /// <returns></returns>
        private bool NewEmployees(SessionEmployee employee)
        {
            // A null left date counts as still employed, and so does a date later than the current
            // UTC time.
            if (employee.data.EMP_Left_Date == null || employee.data.EMP_Left_Date.Value > DateTime.UtcNow)
            {
                // Only status 'E' with no directory identifier counts as new. Status 'E' with an
                // identifier goes to the update list instead, where AssignLicense handles it.
                if (employee.data.EMP_SS_Employee.Equals('E'))
                {
                    //Directory identifier should be blank
                    return string.IsNullOrWhiteSpace(employee.data.EMP_SS_DirectoryIdentifier);
                }
            }
            return false;
        }

        /// <summary>
        /// Check if the employee is to be updated.
        /// </summary>
        /// <param name="employee"></param>
        /// <returns></returns>
        private bool UpdateEmployees(SessionEmployee employee)
        {
            // The status character is not checked here. Every current employee who has an
            // identifier is passed on, and each update helper then tests its own flag.
            if (employee.data.EMP_Left_Date == null || employee.data.EMP_Left_Date.Value > DateTime.UtcNow)
            {
                //Directory identifier should not be blank
                return !string.IsNullOrWhiteSpace(employee.data.EMP_SS_DirectoryIdentifier);
            }
            return false;
        }

        /// <summary>
        /// Register new employees with a SS license.
        /// </summary>
        /// <param name="employees"></param>
        /// <returns></returns>
        private void RegisterNewUsers(List<SessionEmployee> employees)
        {
            // Returns before reading any settings or calling the directory.
            if (employees.Count == 0)
            {
                ISYSLogging.ISYSLog.Debug("No New Self Service Employees", "RegisterNewUsers", ISYSLogging.VerbosityLevel.Basic);
                return;
            }

            int batchSize = 10;
            // TryParse writes 0 to the out value when it fails, so the default must be assigned
            // again.
            if (!int.TryParse(ConfigurationManager.AppSettings["UDEmployeeBatchSize"], out batchSize))
            {
                batchSize = 10;
            }

            int timeoutInSeconds = 100;
            // Same reset as the batch size: a missing or non-numeric setting falls back to 100
            // seconds.
            if (!int.TryParse(ConfigurationManager.AppSettings["UDTransactionTimeoutSeconds"], out timeoutInSeconds))
            {
                timeoutInSeconds = 100;
            }

            ISYSLogging.ISYSLog.Debug($"{employees.Count} New SelfService Employees.", "RegisterNewUsers", ISYSLogging.VerbosityLevel.Basic);

            // Concurrent collections are used because the Parallel.ForEach below adds to them from
            // several threads at once.
            ConcurrentDictionary<string, SessionEmployee> employeeCache = new ConcurrentDictionary<string, SessionEmployee>();
            ConcurrentBag<DirectoryRegister> directoryUsers = new ConcurrentBag<DirectoryRegister>();
            Parallel.ForEach(employees, employee =>
            {
                DirectoryRegister registration = new DirectoryRegister(
                    _productCode,
                    false,
                    employee.data.EMP_Email,
                    null,
                    employee.data.EMP_Forename,
                    employee.data.EMP_Surname,
                    null);
                // The cache maps each registration's TransactionId to its employee, so that
                // directory responses can be tied back to the right record.
                employeeCache.TryAdd(registration.TransactionId, employee);
                directoryUsers.Add(registration);
            }
            );

            //Register new users
            //Split into batches
            List<DirectoryRegister> allUsers = directoryUsers.ToList();
            List<List<DirectoryRegister>> batchUsers = new List<List<DirectoryRegister>>();
            // Example: 23 users with a batch size of 10 give the ranges (0,10), (10,10) and
            // (20,3), because the last range is cut to the 3 users that remain.
            for (var i = 0; i < allUsers.Count; i += batchSize)
            {
                batchUsers.Add(allUsers.GetRange(i, Math.Min(batchSize, allUsers.Count - i)));
            }

            List<SessionEmployee> failedRegisters = new List<SessionEmployee>();

            int success = 0;
            int fail = 0;
            foreach (List<DirectoryRegister> users in batchUsers)
            {
                // One directory request per batch, run one after another, each using the
                // configured timeout.
                IsysDirectoryResponseBasket response = Directory.RegisterUser(_apiEndPoint, _apiAuthentication, users, timeoutInSeconds);
                success += response.Responses.Where(x => x.ProcessSuccess == true).Count();
                fail += response.Responses.Where(x => x.ProcessSuccess == false).Count();
                // Each response gets its own try, so an exception for one employee is logged and
                // the rest of the batch still goes on.
                foreach (DirectoryResponse directoryResponse in response.Responses)
                {
                    try
                    {
                        if (directoryResponse.HasErrors())
                        {
                            foreach (DirectoryResponseError error in directoryResponse.Errors)
                            {
                                ISYSLogging.ISYSLog.Error(error.Value, "RegisterNewUsers", ISYSLogging.VerbosityLevel.Basic);
                            }
                        }

                        // The indexer throws when the TransactionId is not in the cache. The catch
                        // below only logs that, and the employee is not added to failedRegisters.
                        SessionEmployee directoryEmployee = employeeCache[directoryResponse.TransactionId];
                        if (directoryResponse.ProcessSuccess)
                        {
                            // The code treats a negative clock number after
                            // AddedToDirectorySuccess as a sign that the local record was not
                            // saved, even though the directory user now exists.
                            directoryEmployee.AddedToDirectorySuccess(directoryResponse.UserIdentifier);
                            if (directoryEmployee.data.EMP_ClockNumber < 0)
                            {
                                ISYSLogging.ISYSLog.Error($"Email: {directoryEmployee.data.EMP_Email} - Clock Number: {directoryEmployee.data.EMP_ClockNumber} was added to User Directory, but Employee failed to be updated on iTime.", "RegisterNewUsers", ISYSLogging.VerbosityLevel.Basic);
                            }
                            else
                            {
                                ISYSLogging.ISYSLog.Info($"Email: {directoryEmployee.data.EMP_Email} - Clock Number: {directoryEmployee.data.EMP_ClockNumber} added to User Directory and updated on iTime.", "RegisterNewUsers", ISYSLogging.VerbosityLevel.Basic);
                            }
                        }
                        else
                        {
                            // Only the two identifier-related error types cause
                            // AddedToDirectoryFail to be recorded on the employee. Any other error
                            // is only logged and listed.
                            if (directoryResponse.Errors.FirstOrDefault(x => x.Key == DirectoryResponseError.Type.UserIdentiferIsEmail) != null ||
                                directoryResponse.Errors.FirstOrDefault(x => x.Key == DirectoryResponseError.Type.UserIdentifierIsEmpty) != null)
                            {
                                directoryEmployee.AddedToDirectoryFail();
                                if (directoryEmployee.data.EMP_ClockNumber < 0)
                                {
                                    ISYSLogging.ISYSLog.Error($"Failed to save record of User Directory inseration for Email: {directoryEmployee.data.EMP_Email} - Clock Number: {directoryEmployee.data.EMP_ClockNumber}.", "RegisterNewUsers", ISYSLogging.VerbosityLevel.Basic);
                                }
                            }
                            StringBuilder sb = new StringBuilder();
                            foreach (DirectoryResponseError error in directoryResponse.Errors)
                            {
                                sb.Append(error.Value + "\n");
                            }
                            // Every unsuccessful response adds its employee here, whatever the
                            // error type.
                            failedRegisters.Add(directoryEmployee);
                            ISYSLogging.ISYSLog.Error($"Email: {directoryEmployee.data.EMP_Email} - Clock Number: {directoryEmployee.data.EMP_ClockNumber} not added to system. Reasons: {sb.ToString()}", "RegisterNewUsers", ISYSLogging.VerbosityLevel.Basic);
                        }
                    }
                    catch (Exception ex)
                    {
                        ISYSLogging.ISYSLog.Exception($"An unhandled error occured when registering new Employees. Error: {ex.Message}", "RegisterNewUsers", ex, ISYSLogging.VerbosityLevel.Basic);
                    }
                }
            }

            // Runs once, after all batches, so each department gets a single message covering the
            // whole run.
            ErrorRegisterNewUsers(failedRegisters);

            ISYSLogging.ISYSLog.Debug($"Finished registering SelfService Employees. Successful: {success}, Failed: {fail}", "RegisterNewUsers", ISYSLogging.VerbosityLevel.Basic);

        }

        /// <summary>
        /// Saves one message per department code, listing that department's employees whose
        /// registration failed.
        /// </summary>
        private void ErrorRegisterNewUsers(List<SessionEmployee> failedRegisters)
        {
            // Returns early so that no message is saved when nothing failed.
            if (failedRegisters == null || failedRegisters.Count() <= 0)
                return;

            var failedRegistersByDep = failedRegisters.Select(fr => fr.data.EMP_DEP_Code).Distinct(); // gets all departments and makes sure there are no duplicates

            foreach (var department in failedRegistersByDep) // for each department in the list, it produces the failed message notifications
            {
                // Aggregate has no seed and would throw on an empty sequence. Here each department
                // was taken from failedRegisters, so at least one entry always matches. Two
                // employees join as "A (1) a@x<br>B (2) b@y".
                string failedRegistersString = failedRegisters
                    .Where(fr => fr.data.EMP_DEP_Code == department)
                    .Select(fr => $"{fr.FullName} ({fr.data.EMP_ClockNumber}) {fr.data.EMP_Email}")
                    .Aggregate((a, b) => a + "<br>" + b);

                // The author clock number is taken from the first failed employee of that
                // department.
                SS_Message message = new SS_Message()
                {
                    data = {
                        SSM_Subject = $"Employees that failed to be added to the UserDirectory",
                        SSM_Body = $"<p>The following is a list of employees that failed to be added to the UserDirectory:<br>{failedRegistersString}</p>",
                        SSM_Author_ClockNumber = failedRegisters.First(fr => fr.data.EMP_DEP_Code == department).data.EMP_ClockNumber
                    }
                };
                message.SaveRecord();
            }
        }

        /// <summary>
        /// Update the Directory Users
        /// </summary>
        /// <param name="employees"></param>
        /// <returns></returns>
        private void UpdateDirectoryUser(List<SessionEmployee> employees)
        {
            // Returns before any parallel work starts when the list is empty.
            if (employees.Count == 0)
            {
                ISYSLogging.ISYSLog.Debug("No Self Service Employees to Update", "UpdateDirectoryUser", ISYSLogging.VerbosityLevel.Basic);
                return;
            }

            ISYSLogging.ISYSLog.Debug($"{employees.Count} SelfService Employees to be updated.", "UpdateDirectoryUser", ISYSLogging.VerbosityLevel.Basic);

            // Employees are handled in parallel. Each iteration uses its own saveEmp flag and
            // employee, while the instance fields are only read.
            Parallel.ForEach(employees, employee =>
            {
                try
                {
                    // Prefix for log lines, e.g. "Jane Doe (123):".
                    string basketIdentifier = string.Format("{0} ({1}):", employee.FullName, employee.data.EMP_ClockNumber);
                    bool saveEmp = false;

                    // The order matters. A successful assignment sets the status to 'Y', so
                    // UnassignLicense, which acts only on 'D', does nothing for that employee. If
                    // UserNotFound resets the status to 'E', the later steps still run with the
                    // identifier already cleared.
                    AssignLicense(employee, basketIdentifier, ref saveEmp);
                    UnassignLicense(employee, basketIdentifier, false, ref saveEmp);
                    UpdateEmail(employee, basketIdentifier, ref saveEmp);
                    PasswordReset(employee, basketIdentifier, ref saveEmp);

                    // The record is saved only when at least one helper changed it.
                    if (saveEmp)
                    {
                        employee.SaveRecord();
                        // A negative clock number after saving is taken as a failed save. It is
                        // thrown so that the catch below logs it.
                        if (employee.data.EMP_ClockNumber < 0)
                        {
                            throw new Exception("Failed to save Employee changes");
                        }
                    }
                }
                catch (Exception ex)
                {
                    ISYSLogging.ISYSLog.Exception($"An unhandled error occured when updating Employees. Error: {ex.Message}", "UpdateDirectoryUser", ex, ISYSLogging.VerbosityLevel.Basic);
                }
            });

            ISYSLogging.ISYSLog.Debug($"Finished updating SelfService Employees.", "UpdateDirectoryUser", ISYSLogging.VerbosityLevel.Basic);
        }

        /// <summary>
        /// Deactivate Employees
        /// </summary>
        /// <param name="employees"></param>
        /// <returns></returns>
        private void DeactivateEmployee(List<SessionEmployee> employees)
        {
            // Returns early when no employee meets the deactivation test.
            if (employees.Count == 0)
            {
                ISYSLogging.ISYSLog.Debug("No Self Service Employees to Deactivate", "DeactivateEmployee", ISYSLogging.VerbosityLevel.Basic);
                return;
            }

            ISYSLogging.ISYSLog.Debug($"{employees.Count} SelfService Employees to be deactivated.", "DeactivateEmployee", ISYSLogging.VerbosityLevel.Basic);

            // Each employee here has status 'D', so UnassignLicense always calls the directory.
            // isLeftEmployee is true, so a missing user is treated as already removed.
            Parallel.ForEach(employees, employee =>
            {
                try
                {
                    string basketIdentifier = string.Format("{0} ({1}):", employee.FullName, employee.data.EMP_ClockNumber);
                    bool saveEmp = false;

                    UnassignLicense(employee, basketIdentifier, true, ref saveEmp);

                    // The same save-and-check pattern as in UpdateDirectoryUser, with a negative
                    // clock number treated as a failed save.
                    if (saveEmp)
                    {
                        employee.SaveRecord();
                        if (employee.data.EMP_ClockNumber < 0)
                        {
                            throw new Exception("Failed to save Employee changes");
                        }
                    }
                }
                catch (Exception ex)
                {
                    ISYSLogging.ISYSLog.Exception($"An unhandled error occured when deactivating Employees. Error: {ex.Message}", "DeactivateEmployee", ex, ISYSLogging.VerbosityLevel.Basic);
                }
            }
            );
            ISYSLogging.ISYSLog.Debug($"Finished deactivating SelfService Employees.", "DeactivateEmployee", ISYSLogging.VerbosityLevel.Basic);
        }

        /*******
        * Responsible for incremental updates
        *******/

        /// <summary>
        /// Assigns an Employee a SS license when marked as needing one.
        /// </summary>
        /// <param name="employee"></param>
        /// <param name="employeeDetails"></param>
        /// <param name="saveEmp"></param>
        private void AssignLicense(SessionEmployee employee, string employeeDetails, ref bool saveEmp)
        {
            // Acts only on status 'E', which means the employee is registered but not yet
            // licensed.
            if (!employee.data.EMP_SS_Employee.Equals('E')) { return; }

            DirectoryResponse updatedLicense = Directory.UpdateLicense(_apiEndPoint, _apiAuthentication, new DirectoryProductLicense(_productCode, employee.data.EMP_SS_DirectoryIdentifier, DirectoryProductLicense.LicenseAction.Add));
            // On success the employee becomes 'Y' and is marked synced. It returns at once, so no
            // error text is logged.
            if (updatedLicense.ProcessSuccess)
            {
                employee.data.EMP_SS_Employee = 'Y';
                employee.data.EMP_SS_Synced = 'Y';
                ISYSLogging.ISYSLog.Info($"{employeeDetails} is now licensed to use Self Service.", "AssignLicense", ISYSLogging.VerbosityLevel.Basic);
                saveEmp = true;
                return;
            }

            // When the directory no longer knows the user, the identifier is cleared while the
            // status stays 'E'. The next run's NewEmployees test then picks the employee up for
            // registration again. Any other error changes nothing, so the assignment is retried on
            // the next run.
            if (updatedLicense.Errors.Any(x => x.Key == DirectoryResponseError.Type.UserNotFound))
            {
                //Marked for Employee update - User removed from Directory
                employee.data.EMP_SS_Employee = 'E';
                employee.data.EMP_SS_DirectoryIdentifier = null;
                employee.data.EMP_SS_Synced = 'N';
                saveEmp = true;
            }

            // Reached on every failure, including UserNotFound, so the reasons are logged even
            // when the record was reset.
            StringBuilder sb = new StringBuilder();
            foreach (DirectoryResponseError error in updatedLicense.Errors)
            {
                sb.Append(error.Value + "\n");
            }
            ISYSLogging.ISYSLog.Error($"{employeeDetails} could not be licensed to use Self Service. Reasons: {sb.ToString()}", "AssignLicense", ISYSLogging.VerbosityLevel.Basic);
        }

        /// <summary>
        /// Remove the license for a employee making it no longer a Self Service user
        /// </summary>
        /// <param name="employeeDetails"></param>
        /// <param name="saveEmp"></param>
        private void UnassignLicense(SessionEmployee employee, string employeeDetails, bool isLeftEmployee, ref bool saveEmp)
        {
            // Acts only on status 'D', the status marking an employee whose license should be
            // removed.
            if (!employee.data.EMP_SS_Employee.Equals('D')) { return; }

            DirectoryResponse updatedLicense = Directory.UpdateLicense(_apiEndPoint, _apiAuthentication, new DirectoryProductLicense(_productCode, employee.data.EMP_SS_DirectoryIdentifier, DirectoryProductLicense.LicenseAction.Remove));
            // A successful removal leaves the employee as a non-self-service user ('N') and marks
            // them synced.
            if (updatedLicense.ProcessSuccess)
            {
                employee.data.EMP_SS_Employee = 'N';
                employee.data.EMP_SS_Synced = 'Y';
                ISYSLogging.ISYSLog.Info($"{employeeDetails} Self Service license removed.", "UnassignLicense", ISYSLogging.VerbosityLevel.Basic);
                saveEmp = true;
                return;
            }

            if (updatedLicense.Errors.Any(x => x.Key == DirectoryResponseError.Type.UserNotFound))
            {
                // A current employee whose user has vanished is reset to 'E' with no identifier,
                // so a later run registers them again. A left employee is instead closed off as
                // 'N', because the license is already gone with the user.
                if (!isLeftEmployee) //Different status handling if left employee (one shot removal)
                {
                    //Marked for Employee update - User removed from Directory
                    employee.data.EMP_SS_Employee = 'E';
                    employee.data.EMP_SS_DirectoryIdentifier = null;
                    employee.data.EMP_SS_Synced = 'N';
                }
                else
                {
                    employee.data.EMP_SS_Employee = 'N';
                    employee.data.EMP_SS_Synced = 'Y';
                }
                saveEmp = true;
            }

            // Failure reasons are logged even after a UserNotFound reset. A failure for any other
            // reason leaves the status at 'D' for a retry.
            StringBuilder sb = new StringBuilder();
            foreach (DirectoryResponseError error in updatedLicense.Errors)
            {
                sb.Append(error.Value + "\n");
            }
            ISYSLogging.ISYSLog.Error($"{employeeDetails} Self Service license could not be removed. Reasons: {sb.ToString()}", "UnassignLicense", ISYSLogging.VerbosityLevel.Basic);
        }

        /// <summary>
        /// Handle if an email change is flagged from prior email updates
        /// </summary>
        /// <param name="employee"></param>
        /// <param name="employeeDetails"></param>
        /// <param name="saveEmp"></param>
        private void UpdateEmail(SessionEmployee employee, string employeeDetails, ref bool saveEmp)
        {
            // Runs only when an email change is pending, whatever the license status.
            if (!employee.data.EMP_SS_EmailChange.Equals('Y')) { return; }

            // Sends the current email, forename and surname for the stored identifier. If
            // AssignLicense cleared that identifier earlier in the same pass, the identifier sent
            // here is null.
            DirectoryResponse updatedEmail = Directory.UpdateUser(_apiEndPoint, _apiAuthentication, new DirectoryUpdate(_productCode, employee.data.EMP_SS_DirectoryIdentifier, employee.data.EMP_Email, null, employee.data.EMP_Forename, employee.data.EMP_Surname, true));
            if (updatedEmail.ProcessSuccess)
            {
                // The pending flag is cleared only on success, so a failed update is sent again on
                // the next run.
                employee.data.EMP_SS_EmailChange = 'N';
                employee.data.EMP_SS_Synced = 'Y';
                ISYSLogging.ISYSLog.Info($"{employeeDetails} Email has been updated.", "UpdateEmail", ISYSLogging.VerbosityLevel.Basic);
                saveEmp = true;
                return;
            }

            // The same reset as in AssignLicense. The email-change flag stays 'Y' after this
            // reset.
            if (updatedEmail.Errors.Any(x => x.Key == DirectoryResponseError.Type.UserNotFound))
            {
                //Marked for Employee update - User removed from Directory
                employee.data.EMP_SS_Employee = 'E';
                employee.data.EMP_SS_DirectoryIdentifier = null;
                employee.data.EMP_SS_Synced = 'N';
                saveEmp = true;
            }

            // Collects every error message into one log line, including after a reset.
            StringBuilder sb = new StringBuilder();
            foreach (DirectoryResponseError error in updatedEmail.Errors)
            {
                sb.Append(error.Value + "\n");
            }
            ISYSLogging.ISYSLog.Error($"{employeeDetails} Email could not be updated. Reasons: {sb.ToString()}", "UpdateEmail", ISYSLogging.VerbosityLevel.Basic);
        }

        /// <summary>
        /// Handle if a password reset is flagged from prior password reset requests
        /// </summary>
        /// <param name="employee"></param>
        /// <param name="employeeDetails"></param>
        /// <param name="saveEmp"></param>
        private void PasswordReset(SessionEmployee employee, string employeeDetails, ref bool saveEmp)
        {
            // Runs only when a password reset is pending.
            if (!employee.data.EMP_SS_PasswordReset.Equals('Y')) { return; }

            // Unlike the other helpers, this request identifies the user by email and not by
            // directory identifier.
            DirectoryResponse resetResponse = Directory.RequestPasswordReset(_apiEndPoint, _apiAuthentication, new DirectoryPasswordReset(_productCode, employee.data.EMP_Email));
            if (resetResponse.ProcessSuccess)
            {
                // The pending flag is cleared only on success, so a failed request is retried on
                // the next run.
                employee.data.EMP_SS_PasswordReset = 'N';
                employee.data.EMP_SS_Synced = 'Y';
                ISYSLogging.ISYSLog.Info($"{employeeDetails} Password has been reset.", "PasswordReset", ISYSLogging.VerbosityLevel.Basic);
                saveEmp = true;
                return;
            }

            // The same reset as the other helpers, while the password-reset flag is left at 'Y'.
            if (resetResponse.Errors.Any(x => x.Key == DirectoryResponseError.Type.UserNotFound))
            {
                //Marked for Employee update - User removed from Directory
                employee.data.EMP_SS_Employee = 'E';
                employee.data.EMP_SS_DirectoryIdentifier = null;
                employee.data.EMP_SS_Synced = 'N';
                saveEmp = true;
            }

            // Every failure is logged with the directory's reasons, one per line.
            StringBuilder sb = new StringBuilder();
            foreach (DirectoryResponseError error in resetResponse.Errors)
            {
                sb.Append(error.Value + "\n");
            }
            ISYSLogging.ISYSLog.Error($"{employeeDetails} Password could not be reset. Reasons: {sb.ToString()}", "PasswordReset", ISYSLogging.VerbosityLevel.Basic);
        }
    }
}
