namespace ADSTestDriver
{
    /// <summary>
    /// Result of a driver operation. OperationSucceeded is the name the server extension checks
    /// for, and stands for ADS_SUCCESS.
    /// </summary>
    public enum ADSOperationCode
    {
        ADS_SUCCESS = 0,
        ADS_FAILED = 1,
        OperationSucceeded = ADS_SUCCESS
    }
}
