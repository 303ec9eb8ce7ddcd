namespace ADSTestDriver
{
    /// <summary>
    /// A status that DataValue.Value may carry.
    /// </summary>
    public class Status
    {
    }
}
