/*
 * Holds one stored Windows credential as an immutable value: the constructor sets every field once
 * and the read-only properties only return them. ToString is the only member that hides data; it
 * prints the type and application name but replaces user name and password with fixed placeholders
 * and leaves out the persistence.
 */
namespace DorlaDex.Common.Utilities
{
    /// <summary>
    /// Credential Persistence
    /// </summary>
    public enum CredentialPersistence : uint
    {
        /// <summary>
        /// Values start at 1, so default(CredentialPersistence), which is 0, names no member.
        /// </summary>
        Session = 1,
        LocalMachine = 2,
        Enterprise = 3,
    }

    /// <summary>
    /// Credential type
    /// </summary>
    public enum CredentialType
    {
        /// <summary>
        /// Values start at 1, so an unset CredentialType (0) names no member.
        /// </summary>
        Generic = 1,
        DomainPassword = 2,
        DomainCertificate = 3,
        DomainVisiblePassword = 4,
        GenericCertificate = 5,
        DomainExtended = 6,
        Maximum = 7,      // Maximum supported cred type
        /// <summary>
        /// Evaluates to 1007 (7 + 1000).
        /// </summary>
        MaximumEx = Maximum + 1000,  // Allow new applications to run on old OSes
    }

    /// <summary>
    /// Windows credential model class.
    /// </summary>
    public class WindowsCredential
    {
        /// <summary>
        /// Readonly fields are assigned only in the constructor, so an instance never changes after
        /// it is built.
        /// </summary>
        private readonly string _applicationName;
        private readonly string _userName;
        private readonly string _password;
        private readonly CredentialType _credentialType;
        private readonly CredentialPersistence _credentialPersistence;

        /// <summary>
        /// Credential type.
        /// </summary>
        public CredentialType CredentialType
        {
            get { return _credentialType; }
        }

        /// <summary>
        /// Credential persistence. eg : local machine persistent
        /// </summary>
        public CredentialPersistence CredentialPersistence
        {
            get { return _credentialPersistence; }
        }

        /// <summary>
        /// Application name.
        /// </summary>
        public string ApplicationName
        {
            get { return _applicationName; }
        }

        /// <summary>
        /// Username.
        /// </summary>
        public string UserName
        {
            get { return _userName; }
        }

        /// <summary>
        /// Password.
        /// </summary>
        public string Password
        {
            get { return _password; }
        }

        /// <summary>
        /// Constructor to create model instance.
        /// </summary>
        public WindowsCredential(CredentialType credentialType, CredentialPersistence credentialPersistence, string applicationName, string userName, string password)
        {
            // Arguments are stored as given, with no null or range check, so a null user name or
            // an undefined enum value passes through unchanged.
            _applicationName = applicationName;
            _userName = userName;
            _password = password;
            _credentialType = credentialType;
            _credentialPersistence = credentialPersistence;
        }

        /// <summary>
        /// Human-readable representation that omits the credential secret.
        /// Prevents accidental leakage through logs, exception messages, and
        /// interpolated strings.
        /// </summary>
        public override string ToString()
        {
            // Only this output is masked; the UserName and Password getters still return the plain
            // values.
            return $"CredentialType: {CredentialType}, ApplicationName: {ApplicationName}, UserName: [REDACTED], Password: [REDACTED]";
        }
    }
}
