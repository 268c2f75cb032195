/// <summary>
/// Result codes: zero means success, and each failure kind has its own negative value.
/// </summary>
public enum ERRORCODES
{
    Success = 0,
    AuthenticationFailure = -1,
    ServerURLInvalid = -2,
    StorePathInvalid = -3,
    SecureFileNotFound = -4,
    GeneralException = -5
}
