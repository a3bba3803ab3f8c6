namespace Windows.Shared.Service
{
    /// <summary>
    /// Values match Windows service error-control levels applied when startup fails.
    /// </summary>
    public enum ServiceError
    {
        Ignore = 0,
        Normal = 1,
        Severe = 2,
        Critical = 3,
    }
}
