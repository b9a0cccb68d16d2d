// Stand-in for the site's user store: a membership provider that keeps its users in memory,
// seeded from the provider's "users" setting (name:password:email;...). Only the members the site calls.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Web.Security;

namespace Stubs.Membership
{
    public class SettingsMembershipProvider : MembershipProvider
    {
        private static readonly Dictionary<string, Dictionary<string, StoredUser>> Stores =
            new Dictionary<string, Dictionary<string, StoredUser>>(StringComparer.OrdinalIgnoreCase);

        private Dictionary<string, StoredUser> users;

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);

            lock (Stores)
            {
                if (!Stores.TryGetValue(name, out this.users))
                {
                    this.users = new Dictionary<string, StoredUser>(StringComparer.OrdinalIgnoreCase);
                    Stores.Add(name, this.users);
                }

                var setting = config["users"] ?? "";
                foreach (var entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = entry.Trim().Split(':');
                    var user = new StoredUser
                    {
                        Name = parts[0],
                        Password = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null,
                        Email = parts.Length > 2 && parts[2].Length > 0 ? parts[2] : null,
                        IsApproved = true,
                        Key = Guid.NewGuid(),
                        Created = DateTime.Now
                    };
                    if (!this.users.ContainsKey(user.Name))
                    {
                        this.users.Add(user.Name, user);
                    }
                }
            }
        }

        /// <summary>
        /// Any password is accepted, the question and answer are dropped, and a duplicate e-mail is
        /// always refused, whereas SqlMembershipProvider checks passwords and questions against its
        /// settings and refuses duplicate e-mails only when requiresUniqueEmail is set.
        /// </summary>
        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            lock (Stores)
            {
                if (string.IsNullOrEmpty(username))
                {
                    status = MembershipCreateStatus.InvalidUserName;
                    return null;
                }

                if (this.users.ContainsKey(username))
                {
                    status = MembershipCreateStatus.DuplicateUserName;
                    return null;
                }

                if (!string.IsNullOrEmpty(email) && this.FindByEmail(email) != null)
                {
                    status = MembershipCreateStatus.DuplicateEmail;
                    return null;
                }

                var user = new StoredUser
                {
                    Name = username,
                    Password = string.IsNullOrEmpty(password) ? null : password,
                    Email = email,
                    IsApproved = isApproved,
                    Key = providerUserKey is Guid ? (Guid)providerUserKey : Guid.NewGuid(),
                    Created = DateTime.Now
                };
                this.users.Add(username, user);
                status = MembershipCreateStatus.Success;
                return this.ToMembershipUser(user);
            }
        }

        /// <summary>
        /// userIsOnline is ignored here, while SqlMembershipProvider updates the user's
        /// last-activity time when it is true.
        /// </summary>
        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            lock (Stores)
            {
                StoredUser user;
                return username != null && this.users.TryGetValue(username, out user) ? this.ToMembershipUser(user) : null;
            }
        }

        /// <summary>
        /// A null key or a key that is not a Guid just finds no user here, where
        /// SqlMembershipProvider throws an argument exception.
        /// </summary>
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            lock (Stores)
            {
                foreach (var user in this.users.Values)
                {
                    if (user.Key.Equals(providerUserKey))
                    {
                        return this.ToMembershipUser(user);
                    }
                }

                return null;
            }
        }

        public override string GetUserNameByEmail(string email)
        {
            lock (Stores)
            {
                var user = this.FindByEmail(email);
                return user == null ? null : user.Name;
            }
        }

        /// <summary>
        /// Only the e-mail, comment and approval are kept, while SqlMembershipProvider also writes
        /// the last login and activity dates.
        /// </summary>
        public override void UpdateUser(MembershipUser user)
        {
            lock (Stores)
            {
                StoredUser stored;
                if (!this.users.TryGetValue(user.UserName, out stored))
                {
                    throw new ProviderException("Unknown user: " + user.UserName);
                }

                stored.Email = user.Email;
                stored.Comment = user.Comment;
                stored.IsApproved = user.IsApproved;
            }
        }

        /// <summary>
        /// Failed attempts are not counted, users are never locked out and a success records no
        /// login time, unlike SqlMembershipProvider.
        /// </summary>
        public override bool ValidateUser(string username, string password)
        {
            lock (Stores)
            {
                StoredUser user;
                return username != null && this.users.TryGetValue(username, out user)
                    && user.IsApproved && user.Password != null && user.Password == password;
            }
        }

        private StoredUser FindByEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return null;
            }

            foreach (var user in this.users.Values)
            {
                if (string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase))
                {
                    return user;
                }
            }

            return null;
        }

        private MembershipUser ToMembershipUser(StoredUser user)
        {
            return new MembershipUser(this.Name, user.Name, user.Key, user.Email, null, user.Comment, user.IsApproved, false,
                user.Created, DateTime.MinValue, DateTime.MinValue, user.Created, DateTime.MinValue);
        }

        private class StoredUser
        {
            public string Name;
            public string Password;
            public string Email;
            public string Comment;
            public bool IsApproved;
            public Guid Key;
            public DateTime Created;
        }

        /// <summary>
        /// These settings and operations throw NotSupportedException, whereas SqlMembershipProvider
        /// answers them from its configuration or database.
        /// </summary>
        public override string ApplicationName
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override bool EnablePasswordReset { get { throw new NotSupportedException(); } }

        public override bool EnablePasswordRetrieval { get { throw new NotSupportedException(); } }

        public override int MaxInvalidPasswordAttempts { get { throw new NotSupportedException(); } }

        public override int MinRequiredNonAlphanumericCharacters { get { throw new NotSupportedException(); } }

        public override int MinRequiredPasswordLength { get { throw new NotSupportedException(); } }

        public override int PasswordAttemptWindow { get { throw new NotSupportedException(); } }

        public override MembershipPasswordFormat PasswordFormat { get { throw new NotSupportedException(); } }

        public override string PasswordStrengthRegularExpression { get { throw new NotSupportedException(); } }

        public override bool RequiresQuestionAndAnswer { get { throw new NotSupportedException(); } }

        public override bool RequiresUniqueEmail { get { throw new NotSupportedException(); } }

        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            throw new NotSupportedException();
        }

        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
        {
            throw new NotSupportedException();
        }

        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            throw new NotSupportedException();
        }

        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override int GetNumberOfUsersOnline()
        {
            throw new NotSupportedException();
        }

        public override string GetPassword(string username, string answer)
        {
            throw new NotSupportedException();
        }

        public override string ResetPassword(string username, string answer)
        {
            throw new NotSupportedException();
        }

        public override bool UnlockUser(string userName)
        {
            throw new NotSupportedException();
        }
    }
}
