namespace FendeLia.LEGACY.WINDOWS.DIRWATCHER
{
    /// <summary>
    /// What happened to the watched file; Renamed comes with the old file as well.
    /// </summary>
    public enum EventType
    {
        Created,
        Changed,
        Deleted,
        Renamed
    }
}
