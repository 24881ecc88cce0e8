namespace pluggableshared
{
    /// <summary>
    /// These must be synced with the native code
    /// </summary>
    public enum MessageBrokerReturnValue
    {
        /// <summary>
        /// Numeric values must match the native side exactly; do not renumber.
        /// </summary>
        Success = 0,
        Error = 1,
        FailedToInitializeSecurityDescriptor = 2,
        FailedToAuthenticateUsersSID = 3,
        FailedToCreateACLWithRequiredPermissions = 4,
        FailedToCreateSecurityDescriptorDACL = 5,
        InvalidArguments = 6
    }

}
