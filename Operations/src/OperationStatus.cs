namespace Operations
{
    /// <summary>
    /// Every value after Started is final. Succeeded is the same status as Completed.
    /// </summary>
    public enum OperationStatus
    {
        NotStarted = 0,
        Started,
        Completed,
        Cancelled,
        Faulted,
        Succeeded = Completed
    }
}
