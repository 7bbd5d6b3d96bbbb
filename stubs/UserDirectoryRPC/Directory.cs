// Stand-in for the User Directory, the sign-in service, and its RPC client: the users are kept in
// memory. A valid registration gets a new identifier; licence, user and password reset requests act on
// a known identifier or email and answer UserNotFound otherwise. The URI and authentication are unused.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;

namespace UserDirectoryRPC
{
    public class DirectoryRegister
    {
        public DirectoryRegister(string productCode, bool isAdministrator, string email, string password, string forename, string surname, string phoneNumber)
        {
            Email = email;
            Forename = forename;
            Surname = surname;
        }

        public string TransactionId { get; } = Guid.NewGuid().ToString();

        public string Email { get; }

        public string Forename { get; }

        public string Surname { get; }
    }

    public class DirectoryProductLicense
    {
        public enum LicenseAction
        {
            Add,
            Remove
        }

        public DirectoryProductLicense(string productCode, string userIdentifier, LicenseAction action)
        {
            ProductCode = productCode;
            UserIdentifier = userIdentifier;
            Action = action;
        }

        public string ProductCode { get; }

        public string UserIdentifier { get; }

        public LicenseAction Action { get; }
    }

    public class DirectoryUpdate
    {
        public DirectoryUpdate(string productCode, string userIdentifier, string email, string password, string forename, string surname, bool emailChanged)
        {
            UserIdentifier = userIdentifier;
            Email = email;
            Forename = forename;
            Surname = surname;
        }

        public string UserIdentifier { get; }

        public string Email { get; }

        public string Forename { get; }

        public string Surname { get; }
    }

    public class DirectoryPasswordReset
    {
        public DirectoryPasswordReset(string productCode, string email)
        {
            Email = email;
        }

        public string Email { get; }
    }

    public class DirectoryResponseError
    {
        public enum Type
        {
            UserIdentifierIsEmpty,
            UserIdentiferIsEmail,
            UserNotFound
        }

        public DirectoryResponseError(Type key, string value)
        {
            Key = key;
            Value = value;
        }

        public Type Key { get; }

        public string Value { get; }
    }

    public class DirectoryResponse
    {
        public string TransactionId { get; set; }

        public string UserIdentifier { get; set; }

        public List<DirectoryResponseError> Errors { get; } = new List<DirectoryResponseError>();

        public bool ProcessSuccess => Errors.Count == 0;

        public bool HasErrors() => Errors.Count > 0;
    }

    public class IsysDirectoryResponseBasket
    {
        public List<DirectoryResponse> Responses { get; } = new List<DirectoryResponse>();
    }

    public static class Directory
    {
        private class User
        {
            public string Email, Forename, Surname;
            public HashSet<string> Licenses = new HashSet<string>();
            public DateTime? PasswordResetRequested;
        }

        private static readonly ConcurrentDictionary<string, User> Users = new ConcurrentDictionary<string, User>();

        public static IsysDirectoryResponseBasket RegisterUser(string uri, string authentication, List<DirectoryRegister> registrations, int timeoutInSeconds)
        {
            IsysDirectoryResponseBasket basket = new IsysDirectoryResponseBasket();
            foreach (DirectoryRegister registration in registrations)
            {
                DirectoryResponse response = new DirectoryResponse { TransactionId = registration.TransactionId };
                if (string.IsNullOrWhiteSpace(registration.Email))
                {
                    response.Errors.Add(new DirectoryResponseError(DirectoryResponseError.Type.UserIdentifierIsEmpty, "The user identifier (email) is empty."));
                }
                else if (!MailAddress.TryCreate(registration.Email, out MailAddress address) || address.Address != registration.Email)
                {
                    response.Errors.Add(new DirectoryResponseError(DirectoryResponseError.Type.UserIdentiferIsEmail, $"The user identifier '{registration.Email}' must be an email address."));
                }
                else
                {
                    response.UserIdentifier = Guid.NewGuid().ToString();
                    Users[response.UserIdentifier] = new User { Email = registration.Email, Forename = registration.Forename, Surname = registration.Surname };
                }
                basket.Responses.Add(response);
            }
            return basket;
        }

        public static DirectoryResponse UpdateLicense(string uri, string authentication, DirectoryProductLicense license)
        {
            return Act(license.UserIdentifier, null, user =>
            {
                if (license.Action == DirectoryProductLicense.LicenseAction.Add) user.Licenses.Add(license.ProductCode);
                else user.Licenses.Remove(license.ProductCode);
            });
        }

        public static DirectoryResponse UpdateUser(string uri, string authentication, DirectoryUpdate update)
        {
            return Act(update.UserIdentifier, null, user =>
            {
                user.Email = update.Email;
                user.Forename = update.Forename;
                user.Surname = update.Surname;
            });
        }

        public static DirectoryResponse RequestPasswordReset(string uri, string authentication, DirectoryPasswordReset reset)
        {
            return Act(null, reset.Email, user => user.PasswordResetRequested = DateTime.UtcNow);
        }

        private static DirectoryResponse Act(string identifier, string email, Action<User> action)
        {
            DirectoryResponse response = new DirectoryResponse { UserIdentifier = identifier };
            User user = identifier != null ? Users.GetValueOrDefault(identifier) : Users.Values.FirstOrDefault(x => x.Email == email);
            if (user == null)
            {
                response.Errors.Add(new DirectoryResponseError(DirectoryResponseError.Type.UserNotFound, $"User {identifier ?? email} not found."));
                return response;
            }

            lock (user)
            {
                action(user);
            }
            return response;
        }
    }
}
